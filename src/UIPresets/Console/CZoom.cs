/*
 * Implements the "zoom" console command. With no argument it prints the camera zoom, with one
 * positive number it sets the zoom, and with more arguments it prints usage.
 */
using System;

namespace Sweet_Transit.UIPresets.Console
{
    class CZoom : IConsoleCommand
    {
        public string Name => "zoom";

        public bool Cheat => false;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if (arguments.Length > 1)
            {
                GetFullInfo(console);
                return;
            }

            if (arguments.Length == 0)
            {
                console.WriteLine(Main.World.camera.Zoom.ToString());
                return;
            }

            float amount = STVisual.Utility.EquationParser.GetFloat(arguments[0]);

            // Zero and negative values are ignored without any message.
            if (amount > 0)
            {
                Main.World.camera.Zoom = amount;
                return;
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Sets camera zoom.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <amount>");
        }
    }
}
