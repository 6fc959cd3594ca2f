/*
 * Lists the console commands or shows help for one of them. It reads the shared ConsoleUI.Commands
 * array. Commands marked as cheats are treated as unknown until the world's cheated flag is set.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CHelp : IConsoleCommand
    {
        public string Name => "help";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // With exactly one argument, the command is looked up by exact name. A hidden or
            // unmatched name is not an error. It falls through to the full listing below.
            if (arguments.Length == 1)
            {
                for (int i = 0; i < ConsoleUI.Commands.Length; i++)
                {
                    if (ConsoleUI.Commands[i].Name == arguments[0])
                    {
                        if (ConsoleUI.Commands[i].Cheat && !Main.World.cheated)
                        {
                            continue;
                        }

                        // The pad is the name's own length plus two, so the summary follows the
                        // name after two spaces. For example "anim" is padded to 6.
                        ConsoleUI.Commands[i].GetInfo(console, ConsoleUI.Commands[i].Name.Length + 2);
                        ConsoleUI.Commands[i].GetFullInfo(console);
                        return;
                    }
                }
            }

            console.WriteLine($"For more information on a specific command type \"" + Name + "\" <command>");

            int pad = 0;
            // Two passes over the same filter. This first pass finds the longest visible name, and
            // the second prints each summary aligned to it. Help itself is left out of both
            // passes.
            for (int i = 0; i < ConsoleUI.Commands.Length; i++)
            {
                if (ConsoleUI.Commands[i].Name == Name)
                {
                    continue;
                }

                if (ConsoleUI.Commands[i].Cheat && !Main.World.cheated)
                {
                    continue;
                }

                pad = Math.Max(pad, ConsoleUI.Commands[i].Name.Length);
            }

            // Two spaces of gap. For example, without cheats the longest name is "segments" (8
            // characters), so every name is padded to 10; with cheats "wealth_cap" pads to 12.
            pad += 2;
            for (int i = 0; i < ConsoleUI.Commands.Length; i++)
            {
                if (ConsoleUI.Commands[i].Name == Name)
                {
                    continue;
                }

                if (ConsoleUI.Commands[i].Cheat && !Main.World.cheated)
                {
                    continue;
                }

                ConsoleUI.Commands[i].GetInfo(console, pad);
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Clears the console window.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <command>");
        }
    }
}
