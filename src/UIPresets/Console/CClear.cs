/*
 * Empties the console output. It ignores any arguments and has no extended usage text.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CClear : IConsoleCommand
    {
        public string Name => "clear";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            console.Clear();
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Clears the console window.");
        }

        public void GetFullInfo(ConsoleUI console)
        {

        }
    }
}
