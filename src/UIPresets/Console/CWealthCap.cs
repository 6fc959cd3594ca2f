/*
 * Implements the cheat console command "wealth_cap", which reads one numeric expression and raises
 * or lowers the world's wealth capacity by that amount. Any other number of arguments prints usage
 * instead.
 */
using System;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Console
{
    class CWealthCap : IConsoleCommand
    {
        public string Name => "wealth_cap";

        /// <summary>
        /// As a cheat, InputParser runs this command only once the world is marked as cheated.
        /// </summary>
        public bool Cheat => true;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if (arguments.Length != 1)
            {
                GetFullInfo(console);
                return;
            }

            int amount = STVisual.Utility.EquationParser.GetInt(arguments[0]);

            // Positive amounts go to AddCap. Zero or negative amounts go to RemoveCap negated, so
            // "-50" calls RemoveCap(50).
            if(amount > 0)
            {
                Main.World.wealth.AddCap(amount);
            }
            else
            {
                Main.World.wealth.RemoveCap(-amount);
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Adds wealth capacity.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <amount>");
        }
    }
}
