/*
 * Overrides global game defaults from the console. Each setting name in the actions table is
 * mapped to a static setter that parses the value and writes one or two Defaults fields. Parse
 * requires exactly a name and a value, and it prints usage when the arity is wrong or the name is
 * unknown.
 */
using System;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CDefaults : IConsoleCommand
    {
        public string Name => "defaults";
        public bool Cheat => true;

        /// <summary>
        /// Lookup table for Parse and GetFullInfo, kept in listing order. Adding a setting means
        /// adding an entry here and a static setter below.
        /// </summary>
        private NameAction[] actions = new NameAction[]
        {
            new NameAction("camera_sensitivity", SetCameraSensitivity),
            new NameAction("map_change", SetMapChange),
            new NameAction("map_ui_change", SetMapUIChange),
            new NameAction("day_speed", SetDaySpeed),
            new NameAction("time_fast", SetTimeFast),
            new NameAction("time_faster", SetTimeFaster),
            new NameAction("walk_speed", SetWalkSpeed),
            new NameAction("train_collision", SetTrainCollisions)
        };

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // For example "defaults day_speed 2" passes this check. "defaults day_speed" or one
            // with three arguments prints usage.
            if(arguments.Length != 2)
            {
                GetFullInfo(console);
                return;
            }

            for (int i = 0; i < actions.Length; i++)
            {
                // The name must match exactly and case-sensitively. The first match runs and the
                // loop stops.
                if (actions[i].name == arguments[0])
                {
                    actions[i].action.Invoke(arguments[1]);
                    return;
                }
            }

            GetFullInfo(console);
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Overrides in game defaults.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <name> <value>");
            for (int i = 0; i < actions.Length; i++)
            {
                console.WriteLine("  " + actions[i].name);
            }
        }

        private static void SetCameraSensitivity(string value)
        {
            // Values go through EquationParser, so the setters accept whatever that parser
            // accepts. An out-of-range result is dropped without a message.
            float v = EquationParser.GetFloat(value);
            if (v >= 0)
            {
                Defaults.camera_sensitivity = v;
            }
        }
        private static void SetMapChange(string value)
        {
            float v = EquationParser.GetFloat(value);
            // Only values from 0 to 1 inclusive are kept. For example 1.5 or -0.2 return early,
            // and 0.5 sets both thresholds.
            if (v > 1 || v < 0)
            {
                return;
            }
            // Both the map switch threshold and its fade threshold get the same value, so the fade
            // no longer spans a range.
            Defaults.map_zoom_threshold = v;
            Defaults.map_zoom_fade_threshold = v;
        }
        private static void SetMapUIChange(string value)
        {
            float v = EquationParser.GetFloat(value);
            if (v > 1 || v < 0)
            {
                return;
            }
            // The same single value also becomes the point up to which the UI scales.
            Defaults.map_zoom_ui_change = v;
            Defaults.map_zoom_ui_scale_until = v;
        }
        private static void SetDaySpeed(string value)
        {
            float v = EquationParser.GetFloat(value);
            // Zero is rejected here and for the two time speeds, while camera sensitivity and walk
            // speed accept 0.
            if (v > 0)
            {
                Defaults.day_speed = v;
            }
        }
        private static void SetTimeFast(string value)
        {
            float v = EquationParser.GetFloat(value);
            if (v > 0)
            {
                Defaults.time_speed_fast = v;
            }
        }
        private static void SetTimeFaster(string value)
        {
            float v = EquationParser.GetFloat(value);
            if (v > 0)
            {
                Defaults.time_speed_faster = v;
            }
        }
        private static void SetWalkSpeed(string value)
        {
            float v = EquationParser.GetFloat(value);
            if (v >= 0)
            {
                Defaults.walk_speed = v;
            }
        }
        private static void SetTrainCollisions(string value)
        {
            // Only the exact lowercase text "true" enables collisions. Any other value, including
            // "True" or "1", disables them.
            Defaults.train_collision = value == "true";
        }


        /// <summary>
        /// Pairs a setting name with the setter that parses its raw text value.
        /// </summary>
        private struct NameAction
        {
            public string name;
            public Action<string> action;
            public NameAction(string name, Action<string> action)
            {
                this.name = name;
                this.action = action;
            }
        }
    }
}
