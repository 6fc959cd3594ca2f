/*
 * Resets achievement progress after a confirmation dialog. Parse shows the dialog through the
 * tooltip layer, and its two callbacks lead to Cancel or Reset. Reset deletes the saved
 * achievement file and then clears the in-memory achievement state. The command is flagged as a
 * cheat command.
 */
using System;
using System.IO;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Console
{
    public class CAchievements : IConsoleCommand
    {
        public string Name => "ach";
        public bool Cheat => true;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // Any argument at all prints usage instead of resetting, so only a bare "ach" reaches
            // the dialog.
            if (arguments.Length > 0)
            {
                GetFullInfo(console);
                return;
            }

            STMG.UI.Control.IControl i_reset = AknowledgeUI.Get("Reset Achievements?", "This will reset all achievements.", () =>
            {
                Cancel(console);
            }, () =>
            {
                Reset(console);
            });

            Main.ui_tooltip.Transfer(i_reset);
        }

        void Cancel(ConsoleUI console)
        {
            console.WriteLine("Canceled.");
        }

        void Reset(ConsoleUI console)
        {
            // The file is deleted only if it exists, so a reset with no saved data still succeeds.
            // The in-memory reset runs after the delete in both cases.
            string file = Data.GetAppDataPath() + "d3.dat";
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            console.WriteLine("Achievements are reset.");
            Main.World.Achievements.Reset();
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Resets achievements data.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" Resets achievements data.");
        }
    }
}
