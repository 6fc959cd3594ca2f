/*
 * A tooltip row made of a name, a count and a function that returns the value text, with static
 * helpers that merge or order rows by name.
 */
using System;

namespace Sweet_Transit.UIPresets
{

    public class TooltipListItem
    {
        /// <summary>
        /// value_char is a prefix: the default gives "x1", and "x3" once the count is 3, while null
        /// gives just "3". The lambdas read this.count when called, so later merges show the new
        /// total, and setting count after building them still works.
        /// </summary>
        public TooltipListItem(string name, char? value_char = 'x', int count = 1)
        {
            this.name = name;
            if (value_char != null)
            {
                value = () => { return $"{value_char}{this.count}"; };
            }
            else
            {
                value = () => { return this.count.ToString(); };
            }
            this.count = count;
        }
        public TooltipListItem(string name, Func<string> value)
        {
            this.name = name;
            this.value = value;
            count = 1;
        }
        /// <summary>
        /// Only this constructor sets update; the other two leave it false. Count starts at 1.
        /// </summary>
        public TooltipListItem(string name, Func<string> value, bool update)
        {
            this.name = name;
            this.value = value;
            this.update = update;
            count = 1;
        }

        /// <summary>
        /// With the same name, both rows get the sum (2 and 3 become 5 and 5) and true is returned.
        /// With different names, nothing changes and false is returned.
        /// </summary>
        public static bool CompareAndCount(TooltipListItem a, TooltipListItem b)
        {
            if (a.name != b.name)
            {
                return false;
            }
            a.count = b.count = a.count + b.count;
            return true;
        }
        public static bool Compare(TooltipListItem a, TooltipListItem b)
        {
            return a.name == b.name;
        }
        /// <summary>
        /// Uses string.CompareTo, a culture-sensitive order, and returns true when a sorts before
        /// b.
        /// </summary>
        public static bool Smaller(TooltipListItem a, TooltipListItem b)
        {
            return a.name.CompareTo(b.name) < 0;
        }

        public string name;
        public int count;
        public Func<string> value;
        public bool update;
    }
}
