/*
 * A global table of debug-overlay switches, one slot per Option member. It keeps a running count
 * of enabled options so IsSomethingEnabled can answer without scanning. The array is sized from
 * the enum's names, so a new Option gets a slot automatically.
 */
namespace Sweet_Transit.World
{
    public static class DebugOptions
    {
        public enum Option
        {
            Collisions,
            WalkingNodes
        }

        private static int enabled_amount = 0;
        private static bool[] options = new bool[typeof(Option).GetEnumNames().Length];

        public static void SetOption(Option option, bool value)
        {
            // Returning early when nothing changes keeps enabled_amount equal to the number of
            // true entries. Enabling the same option twice counts it only once.
            if (options[(int)option] == value)
            {
                return;
            }

            options[(int)option] = value;
            if (value)
            {
                enabled_amount++;
            }
            else
            {
                enabled_amount--;
            }
        }

        public static bool Enabled(Option option) => options[(int)option];

        public static void Toggle(Option option)
        {
            SetOption(option, !Enabled(option));
        }

        public static bool IsSomethingEnabled()
        {
            return enabled_amount > 0;
        }
    }
}
