/*
 * Edits and plays the world's camera animation, a list of named steps that each hold a camera
 * position, zoom and transition time. A bare call plays the list with the HUD hidden, and "ui"
 * plays it with the HUD left alone. The other subcommands change the list in place using the
 * camera's current state. Steps are found by name through Find, and a name that matches nothing is
 * ignored without a message.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CAnim : IConsoleCommand
    {
        public string Name => "anim";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if (arguments.Length == 0)
            {
                // TryPlay reports whether there was anything to play. The HUD is hidden only when
                // playback actually starts, so an empty animation leaves the screen unchanged.
                if (!Main.World.animation_camera.TryPlay())
                {
                    console.WriteLine("There is no animation.");
                }
                else
                {
                    Main.World.no_hud = true;
                }
                return;
            }

            string cmd = arguments[0];

            switch (cmd)
            {
                // This path keeps the HUD but closes the console instead, so the console does not
                // sit over the playing animation.
                case "ui":
                    if (!Main.World.animation_camera.TryPlay())
                    {
                        console.WriteLine("There is no animation.");
                    }
                    else
                    {
                        ConsoleUI.Close();
                    }
                    break;

                case "steps":
                    // Prints each step as index, name and seconds, for example "0 - start 2s".
                    for (int i = 0; i < Main.World.animation_camera.Positions.Count; i++) console.WriteLine($"{i} - {Main.World.animation_camera.Positions[i].Name} {Main.World.animation_camera.Positions[i].time}s");
                    break;

                case "add":
                    if (arguments.Length < 3)
                    {
                        console.WriteLine("Usage: \"" + Name + "\" add <name> <time>   Adds a new animation step with transition time.");
                    }
                    else
                    {
                        // A new step records where the camera looks and its zoom at the moment the
                        // command runs. The user frames the shot first and then adds it.
                        Sweet_Transit.World.CameraAnimating.TargetPosition tp = new Sweet_Transit.World.CameraAnimating.TargetPosition(Main.World.camera.look_at_position, Main.World.camera.Zoom, arguments[1]);
                        // A time that fails to parse is not an error. The step is still added,
                        // keeping whatever time the constructor gave it.
                        if (float.TryParse(arguments[2], out float time))
                        {
                            tp.time = time;
                        }
                        // Names are not checked for duplicates and the step is appended at the
                        // end. A later step with the same name cannot be reached by name, because
                        // Find returns the first match.
                        Main.World.animation_camera.Positions.Add(tp);
                    }
                    break;

                case "remove":
                    if (arguments.Length < 2)
                    {
                        console.WriteLine("Usage: \"" + Name + "\" remove <name>       Removes animation step.");
                    }
                    else
                    {
                        int find = Find(arguments[1]);
                        // Find returns -1 for an unknown name, so the list is only changed, and
                        // usage only printed, when the step exists.
                        if (find >= 0)
                        {
                            Main.World.animation_camera.Positions.RemoveAt(find);
                            GetFullInfo(console);
                        }
                    }
                    break;

                case "time":
                    if (arguments.Length < 3)
                    {
                        console.WriteLine("Usage: \"" + Name + "\" time <name> <time>  Sets transition seconds.");
                    }
                    else
                    {
                        int find = Find(arguments[1]);
                        if (find >= 0)
                        {
                            if (float.TryParse(arguments[2], out float time))
                            {
                                Main.World.animation_camera.Positions[find].time = time;
                            }
                        }
                    }
                    break;

                case "swap":
                    if (arguments.Length < 3)
                    {
                        console.WriteLine("Usage: \"" + Name + "\" time <name> <time>  Sets transition seconds.");
                    }
                    else
                    {
                        int find_a = Find(arguments[1]);
                        int find_b = Find(arguments[2]);
                        // Both names must exist. If both resolve to the same index, the two
                        // assignments leave the list unchanged.
                        if (find_a >= 0 && find_b >= 0)
                        {
                            Sweet_Transit.World.CameraAnimating.TargetPosition tp = Main.World.animation_camera.Positions[find_a];
                            Main.World.animation_camera.Positions[find_a] = Main.World.animation_camera.Positions[find_b];
                            Main.World.animation_camera.Positions[find_b] = tp;
                        }
                    }
                    break;

                case "show":
                    if (arguments.Length < 2)
                    {
                        console.WriteLine("Usage: \"" + Name + "\" show <name>             Moves camera to the selected step.");
                    }
                    else
                    {
                        int find = Find(arguments[1]);
                        if (find >= 0)
                        {
                            // Applies a stored step to the live camera so it can be inspected.
                            // "update" below does the reverse.
                            Main.World.camera.look_at_position = Main.World.animation_camera.Positions[find].position;
                            Main.World.camera.Zoom = Main.World.animation_camera.Positions[find].zoom;
                            GetFullInfo(console);
                        }
                    }
                    break;

                case "update":
                    if (arguments.Length < 2)
                    {
                        console.WriteLine("Usage: \"" + Name + "\" update <name>           Updates camera for the selected step.");
                    }
                    else
                    {
                        int find = Find(arguments[1]);
                        if (find >= 0)
                        {
                            // Overwrites the step with the camera's current state. The step keeps
                            // its name and time.
                            Main.World.animation_camera.Positions[find].position = Main.World.camera.look_at_position;
                            Main.World.animation_camera.Positions[find].zoom = Main.World.camera.Zoom;
                            GetFullInfo(console);
                        }
                    }
                    break;

                case "clear":
                    // Removes every step without confirmation. A bare "anim" afterwards reports
                    // that there is no animation.
                    Main.World.animation_camera.Positions.Clear();
                    break;

                default:
                    GetFullInfo(console);
                    break;
            }
        }
        /// <summary>
        /// Linear search by exact, case-sensitive name. Returns the index of the first matching
        /// step, or -1 when there is none.
        /// </summary>
        private int Find(string name)
        {
            for (int i = 0; i < Main.World.animation_camera.Positions.Count; i++)
            {
                if (Main.World.animation_camera.Positions[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }
        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Controls camera animation.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\"                         Starts created animation.");
            console.WriteLine("Usage: \"" + Name + "\" ui                      Starts created animation with UI.");
            console.WriteLine("Usage: \"" + Name + "\" steps                   Shows animation steps.");
            console.WriteLine("Usage: \"" + Name + "\" add <name> <time>       Adds a new animation step with transition seconds.");
            console.WriteLine("Usage: \"" + Name + "\" remove <name>           Removes animation step.");
            console.WriteLine("Usage: \"" + Name + "\" time <name> <time>      Sets transition seconds.");
            console.WriteLine("Usage: \"" + Name + "\" swap <name_a> <name_b>  Sets transition seconds.");
            console.WriteLine("Usage: \"" + Name + "\" show <name>             Moves camera to the selected step.");
            console.WriteLine("Usage: \"" + Name + "\" update <name>           Updates camera for the selected step.");
            console.WriteLine("Usage: \"" + Name + "\" clear                   Clears the animation.");
        }
    }
}
