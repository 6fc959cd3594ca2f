/*
 * Controls localization debugging. No argument prints whether string keys are shown, "true" and
 * "false" set that flag, and "reload" reloads the localization for the current language setting.
 * Any other argument, or more than one, prints usage.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CLocalization : IConsoleCommand
    {
        public string Name => "loc";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if(arguments.Length > 1)
            {
                GetFullInfo(console); 
                return;
            }

            if(arguments.Length == 0)
            {
                console.WriteLine(Main.data.Localization.show_key.ToString());
                return;
            }

            // Only the exact lowercase words are recognized. "True" falls through to usage.
            if(arguments[0] == "true")
            {
                Main.data.Localization.show_key = true;
                return;
            }
            if (arguments[0] == "false")
            {
                Main.data.Localization.show_key = false;
                return; 
            }
            if (arguments[0] == "reload")
            {
                // Replaces the whole localization object with a freshly loaded one. Any show_key
                // value set earlier belongs to the old object, and the new object's value comes
                // from Load.
                Main.data.Localization = GameData.Localization.Load(Main.settings.language);
                return;
            }

            GetFullInfo(console);
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Enabled or disabled localization strings.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <true/false>");
            console.WriteLine("Usage: \"" + Name + "\" reload");
        }
    }
}
