/*
 * Turns on cheat mode after a confirmation dialog. The warning says this disables achievements.
 * Parse either reports that cheats are already on or opens the dialog. The dialog's callbacks lead
 * to DisableCheats, which only prints a cancel message, or EnableCheats, which sets the world's
 * cheated flag.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CCheats : IConsoleCommand
    {
        public string Name => "cheat";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // The flag is checked before any dialog opens, so a second "cheat" never asks again.
            // Nothing here sets the flag back to false.
            if (Main.World.cheated)
            {
                console.WriteLine("Cheats are already enabled.");
                return;
            }

            STMG.UI.Control.IControl i_cheat = AknowledgeUI.Get("Enable Cheats?", "Enabling cheats will disable achievements.", () =>
            {
                DisableCheats(console);
            }, () =>
            {
                EnableCheats(console);
            });

            Main.ui_tooltip.Transfer(i_cheat);
        }

        void DisableCheats(ConsoleUI console)
        {
            console.WriteLine("Canceled.");
        }

        void EnableCheats(ConsoleUI console)
        {
            console.WriteLine("Cheats are enabled.");
            // Once this flag is set, the help command also lists the commands marked as cheats.
            // The tips printed next cover cheat-only interactions.
            Main.World.cheated = true;
            GetFullInfo(console);
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Enables cheats.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" Enables cheats and disables achievements.");
            console.WriteLine("F4 enables edit mode. In edit mode everything is unlocked and free.");
            console.WriteLine("To fill a storage with goods select non station structure and right click on goods in the UI.");
        }
    }
}
