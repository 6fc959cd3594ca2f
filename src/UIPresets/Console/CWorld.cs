/*
 * Implements the "world" console command, which regenerates the world at a requested size and seed
 * while keeping the current camera view and fake time-of-day settings. With no arguments or more
 * than three, it prints usage together with the current world's seed, sizes and play time.
 * CreateWorld is public and static, so it can be called without going through the console.
 */
using System;

namespace Sweet_Transit.UIPresets.Console
{
    public class CWorld : IConsoleCommand
    {
        public string Name => "world";

        public bool Cheat => false;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // Zero arguments or more than three count as misuse, and the command shows usage plus
            // the current world information.
            if (arguments.Length > 3 || arguments.Length == 0)
            {
                GetFullInfo(console);
                return;
            }

            if (arguments.Length == 1)
            {
                int size = STVisual.Utility.EquationParser.GetInt(arguments[0]);

                // A single value makes a square world. Sizes of 0 or above 512 are dropped without
                // any message.
                if (size > 0 && size <= 512)
                {
                    // The default seed is the current seed plus one, so each run produces a
                    // different layout.
                    CreateWorld(size, size, Main.World.seed + 1);
                }
            }
            else
            {
                int width = STVisual.Utility.EquationParser.GetInt(arguments[0]);
                int length = STVisual.Utility.EquationParser.GetInt(arguments[1]);

                // Swaps the values so width is never larger than length. For example, "300 100"
                // becomes width 100 and length 300.
                if (width > length)
                {
                    int temp = width;
                    width = length;
                    length = temp;
                }

                uint seed = Main.World.seed + 1;

                if (arguments.Length == 3)
                {
                    // The parsed int is cast to uint, so a negative seed wraps to a large unsigned
                    // value.
                    seed = (uint)STVisual.Utility.EquationParser.GetInt(arguments[2]);
                }

                if (width > 0 && width <= 512 &&
                    length > 0 && length <= 512)
                {
                    CreateWorld(width, length, seed);
                }
            }
        }

        /// <summary>
        /// Reads the camera, fake time of day and its flag before NewWorld, then writes them back
        /// afterwards, so generation does not change the view or the lighting override.
        /// </summary>
        public static void CreateWorld(int width, int length, uint seed = 0)
        {
            World.Camera camera = Main.World.camera;
            float fake_time = Main.World.time.fake_time_of_day;
            bool use_fake_time = Main.World.time.use_fake_time_of_day;

            // Always uses the first advanced terrain generator and the first game rules entry.
            Entity.ATGenerationEntity entity = Main.data.AdvancedTerrainGenerators[0];

            World.WorldMaker.NewWorld(new World.NewWorldSettings(Main.data.GameRules[0], entity, width, length, seed), null);
            // Starts the new world's real clock at 0.35 of the day.
            Main.World.time.real_time_of_day = 0.35f;

            Main.World.camera.look_at_position = camera.look_at_position;
            Main.World.camera.Zoom = camera.Zoom;
            Main.World.camera.Rotation = camera.Rotation;

            Main.World.UpdateMapFade(1);

            Main.World.time.fake_time_of_day = fake_time;
            Main.World.time.use_fake_time_of_day = use_fake_time;
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Creates a new world.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <size>");
            console.WriteLine("Usage: \"" + Name + "\" <width> <length>");
            console.WriteLine("Usage: \"" + Name + "\" <width> <length> <seed>");

            // Besides usage, prints the current world's seed, both size measures, distance in
            // kilometres and time played.
            console.WriteLine($"  Seed:           {Main.World.seed}");
            console.WriteLine($"  Size:           {Main.World.World_size_local.X}x{Main.World.World_size_local.Y}");
            console.WriteLine($"  Size in tiles:  {Main.World.World_size.X}x{Main.World.World_size.Y}");
            console.WriteLine($"  Size in km:     {GetKM(Main.World.World_size.X)}x{GetKM(Main.World.World_size.Y)}");
            console.WriteLine($"  Time played:    {StrConversions.GetTime(Main.World.time.Seconds_passed)}");
        }

        private string GetKM(float value)
        {
            // Scales tiles to kilometres at 0.0065 km per tile, so 1000 tiles shows as 6.5.
            return StrConversions.CleanNumber(value * Entity.WagonEntity.Tile_distance_to_km);
        }
    }
}
