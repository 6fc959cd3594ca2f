/*
 * Dispatches one typed console line. It echoes the line, splits it on single spaces, trims each
 * piece, and then looks for a registered command whose name equals the first piece. If none runs,
 * it checks the built-in words exit, throw, stuck, test_people, vram, test and window, and reports
 * any other first word as not recognized, followed by the help text.
 */
using System;

namespace Sweet_Transit.UIPresets.Console
{
    static class InputParser
    {
        public static void Parse(string text, ConsoleUI console)
        {
            console.WriteLine(">" + text);

            // Consecutive spaces produce empty entries, and these reach commands as empty
            // arguments.
            string[] arguments = text.Split(' ');

            for(int i=0;i < arguments.Length; i++)
            {
                arguments[i] = arguments[i].Trim();
            }

            // The first command with a matching name runs. A cheat command in a world that is not
            // cheated is skipped and falls through to the built-in checks below.
            for (int i = 0; i < ConsoleUI.Commands.Length; i++)
            {
                if (ConsoleUI.Commands[i].Name == arguments[0])
                {
                    if (!ConsoleUI.Commands[i].Cheat || Main.World.cheated)
                    {
                        // The span omits the command word, so commands see only their own
                        // arguments.
                        ConsoleUI.Commands[i].Parse(console, new ReadOnlySpan<string>(arguments, 1, arguments.Length - 1));
                        return;
                    }
                }
            }

            if(arguments[0] == "exit")
            {
                ConsoleUI.Close();
                return;
            }

            if (arguments[0] == "throw")
            {
                throw new Exception("Test error");
            }

            if (arguments[0] == "stuck")
            {
                Unstuck();
            }
            else if (arguments[0] == "test_people")
            {
                PeopleTest.Run(console);
                console.WriteLine("Started people testing.");
                return;
            }
            else if (arguments[0] == "vram")
            {
                // Converts bytes to megabytes rounded to two decimals. For 1,572,864 bytes,
                // dividing by 1024 twice gives 1.5, times 100 plus 0.5 is 150.5, truncating gives
                // 150, and dividing by 100 gives 1.5.
                console.WriteLine($"VRam: {(int)(STMG.Engine.GameMetrics.GetVram(Main.main.GraphicsDevice) / 1024L / 1024f * 100f + 0.5f) / 100f}MB");
                return;
            }
            else if (arguments[0] == "test" && Main.World.train_spawners.Count > 0 && Main.World.edit_mode)
            {
                TestThroughput(console);
                return;
            }
            else if (arguments[0] == "window")
            {
                if (arguments.Length < 3)
                {
                    console.WriteLine("Usage: window <width> <height>");
                    return;
                }
                int x = STVisual.Utility.EquationParser.GetInt(arguments[1]);
                int y = STVisual.Utility.EquationParser.GetInt(arguments[2]);

                // Both dimensions must exceed 100, or the resize is skipped without any message.
                if(x > 100 && y > 100)
                {
                    Main.window.SetSize(x, y);
                }
                return;
            }
            else
            {
                console.WriteLine("\"" + arguments[0] + "\" is not recognized as a command.");
                console.WriteHelp();
            }
        }

        /// <summary>
        /// Turns off train collision in the game defaults, then re-enables navigation on every
        /// train slot up to capacity that holds a train whose navigation is off.
        /// </summary>
        private static void Unstuck()
        {
            GameData.Defaults.train_collision = false;

            for (int i = 0; i < Main.World.trains.Capacity; i++)
            {
                if (Main.World.trains[i] != null && !Main.World.trains[i].Navigation.Enabled)
                {
                    Main.World.trains[i].Navigation.Enable(true);
                }
            }
        }

        /// <summary>
        /// Measures train throughput. It raises the update speed to 4, unpauses, destroys all
        /// trains, resets every spawner, forces 5000 world updates, then sums the spawner counters.
        /// The stopwatch times the whole run, and the update speed is restored at the end.
        /// </summary>
        private static void TestThroughput(ConsoleUI console)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

            watch.Start();

            float update_speed = Main.World.time.update_speed;
            Main.World.time.update_speed = 4;

            if (Main.World.state == World.GameWorld.State.Pause)
            {
                Main.World.state = World.GameWorld.State.Play;
            }

            Main.World.trains.Destroy();

            for (int i = 0; i < Main.World.train_spawners.Count; i++)
            {
                Main.World.train_spawners[i].Reset();
            }

            Main.World.ForceUpdate(5000);

            int total = 0;
            for (int i = 0; i < Main.World.train_spawners.Count; i++)
            {
                total += Main.World.train_spawners[i].counter;
            }

            watch.Stop();

            console.WriteLine("Throughput: " + StrConversions.CleanNumber(total));
            console.WriteLine("Time: " + StrConversions.CleanNumber(watch.Elapsed.TotalSeconds, 1) + " seconds");

            Main.World.time.update_speed = update_speed;
        }
    }
}
