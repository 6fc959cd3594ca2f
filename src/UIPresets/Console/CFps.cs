/*
 * Toggles the performance stats overlay. Showing it opens the debug draw panel on the tooltip
 * layer, and hiding it closes that panel. HUD notifications are repositioned after each toggle.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CFps : IConsoleCommand
    {
        public string Name => "fps";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            Defaults.show_performance_stats = !Defaults.show_performance_stats;

            if (Defaults.show_performance_stats)
            {
                STMG.UI.Control.IControl i_fps = UIPresets.Debug.DebugDrawInfo.Get();
                // Get may return null. In that case the flag stays on, but no panel is added.
                if(i_fps != null)
                {
                    Main.ui_tooltip.Transfer(i_fps);
                }
            }
            else
            {
                UIPresets.Debug.DebugDrawInfo.Close();
            }

            // Relocation runs only when a world is loaded, notifications are open and the world's
            // limitations allow them.
            if (HudNotifications.HudNotificationsUI.Opened && Main.World != null && Main.World.Limitations.Hud_notifications)
            {
                HudNotifications.HudNotificationsUI.Relocate();
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Shows fps and draw info.");
        }

        public void GetFullInfo(ConsoleUI console)
        {

        }
    }
}
