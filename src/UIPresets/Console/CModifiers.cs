/*
 * Changes the world's economy multipliers for upkeep, build cost, storage and taxes. The value is
 * parsed once and clamped, the old value is printed next to the new one, and the new value is then
 * applied. The command is flagged as a cheat command, and an unknown modifier name prints usage.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Console
{
    public class CModifiers : IConsoleCommand
    {
        public string Name => "mod";
        public bool Cheat => true;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // Exactly a modifier name and a value are required. For example "mod taxes 2" passes,
            // and "mod taxes" prints usage.
            if (arguments.Length != 2)
            {
                GetFullInfo(console);
                return;
            }

            // The value is clamped to a floor of 0.1 before the name is checked. For example "mod
            // upkeep 0" and "mod upkeep -3" both set 0.1, and the printed message shows 0.1.
            float v = EquationParser.GetFloat(arguments[1]);
            if (v < 0.1f)
            {
                v = 0.1f;
            }

            switch (arguments[0])
            {
                case "upkeep":
                    // The message reads the current value before the assignment, so it reports the
                    // old and new values. Example: "Changed upkeep modifier from 1 to 0.5."
                    console.WriteLine($"Changed {arguments[0]} modifier from {Main.World.Limitations.M_upkeep} to {v}.");
                    Main.World.Limitations.M_upkeep = v;
                    break;

                case "build_cost":
                    console.WriteLine($"Changed {arguments[0]} modifier from {Main.World.Limitations.M_build_cost} to {v}.");
                    Main.World.Limitations.M_build_cost = v;
                    break;

                case "storage":
                    console.WriteLine($"Changed {arguments[0]} modifier from {Main.World.Limitations.M_storage} to {v}.");
                    // Storage goes through SetStorage instead of a plain assignment to M_storage.
                    Main.World.Limitations.SetStorage(v);
                    break;

                case "taxes":
                    console.WriteLine($"Changed {arguments[0]} modifier from {Main.World.Limitations.M_taxes} to {v}.");
                    Main.World.Limitations.M_taxes = v;
                    break;

                default:
                    GetFullInfo(console);
                    break;
            }
        }
        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Adjusts modifiers.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" upkeep <value> Changes upkeep modifier.");
            console.WriteLine("Usage: \"" + Name + "\" build_cost <value> Changes build cost modifier.");
            console.WriteLine("Usage: \"" + Name + "\" storage <value> Changes storage modifier.");
            console.WriteLine("Usage: \"" + Name + "\" taxes <value> Changes taxes modifier.");
        }
    }
}
