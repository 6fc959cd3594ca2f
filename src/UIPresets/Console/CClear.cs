using System;
using STMG.UI.Control.Button;
using Sweet_Transit.Threading;
using Sweet_Transit.PathFinding;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.UIPresets.GameHud.Build;
using STMG.ExceptionHandling;
using Sweet_Transit.UIPresets.GameHud.InOut;
using Sweet_Transit.WorldData;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.UI_Data;
using STMG.Utils.Debug;

namespace Sweet_Transit.UIPresets.Console
{
    /// <summary>
    /// Console command "clear". Arguments are ignored. It has no extended usage, so help prints
    /// only the one-line summary.
    /// </summary>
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
