/*
 * Console command contract: a name, a cheat flag, Parse over a span of arguments, and short or
 * full help written to the ConsoleUI. The short form takes a pad_right width.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using System;

namespace Sweet_Transit.UIPresets.Console
{
    public interface IConsoleCommand
    {
        string Name { get; }
        bool Cheat { get; }

        void Parse(ConsoleUI console, ReadOnlySpan<string> arguments);

        void GetInfo(ConsoleUI console, int pad_right);
        void GetFullInfo(ConsoleUI console);
    }
}
