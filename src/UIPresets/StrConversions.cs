/*
 * Extension methods that turn numbers into display strings. The first group forwards unchanged to
 * the same-named methods in STMG.Utility.StrConversions. The rest round or truncate a value,
 * format it with CleanNumber and append a unit label fetched through
 * Main.data.Localization.GetGeneral, so the unit text follows the active localization. Each unit
 * helper looks up its key on every call.
 */
using STMG.Utility;

namespace Sweet_Transit.UIPresets
{
    public static class StrConversions
    {
        public static string PercentChange(this float value)
        {
            return STMG.Utility.StrConversions.PercentChange(value);
        }
        public static string Percent(this float value)
        {
            return STMG.Utility.StrConversions.Percent(value);
        }
        public static string PercentClamped(this float value)
        {
            return STMG.Utility.StrConversions.PercentClamped(value);
        }

        public static string CleanNumberWithPlus(this float number)
        {
            return STMG.Utility.StrConversions.CleanNumberWithPlus(number);
        }
        public static string CleanNumberWithPlus(this int number)
        {
            return STMG.Utility.StrConversions.CleanNumberWithPlus(number);
        }
        public static string CleanNumber(this int number)
        {
            return STMG.Utility.StrConversions.CleanNumber(number);
        }
        public static string CleanNumber(this float number)
        {
            return STMG.Utility.StrConversions.CleanNumber(number);
        }
        public static string CleanNumber(this double number, int numbers_behind = 1)
        {
            return STMG.Utility.StrConversions.CleanNumber(number, numbers_behind);
        }

        public static string GetLength(this float value)
        {
            // The value is a length in tiles; times Tile_distance_to_km (0.0065) it is in km, and
            // times 10000 then / 10 in metres kept to one decimal by truncation. 1000 tiles gives
            // (int)65000 / 10 = 6500 m.
            return CleanNumber((int)(value * Entity.WagonEntity.Tile_distance_to_km * 10000) / 10f) + GetMeter();
        }
        /// <summary>
        /// Truncates toward zero to one decimal: 3.17 becomes 3.1 and -3.17 becomes -3.1.
        /// </summary>
        public static string GetRounded(this float value)
        {
            return CleanNumber((int)(value * 10) / 10f);
        }
        /// <summary>
        /// Adding 0.5 before the cast rounds a non-negative mass to the nearest whole tonne: 2.5
        /// gives 3 and 2.49 gives 2.
        /// </summary>
        public static string GetMass(this float value)
        {
            return CleanNumber((int)(value + 0.5f)) + GetTonne();
        }
        /// <summary>
        /// Same rounding as GetMass, with the hp label.
        /// </summary>
        public static string GetPower(this float value)
        {
            return CleanNumber((int)(value + 0.5f)) + GetHP();
        }
        /// <summary>
        /// Truncates to one decimal like GetRounded, so 59.99 shows as 59.9.
        /// </summary>
        public static string GetSpeed(this float value)
        {
            return CleanNumber((int)(value * 10) / 10f) + GetKmh();
        }
        public static string GetKmh()
        {
            return Main.data.Localization.GetGeneral("km/h");
        }
        public static string GetKm()
        {
            return Main.data.Localization.GetGeneral("km");
        }
        public static string GetMeter()
        {
            return Main.data.Localization.GetGeneral("m");
        }
        public static string GetTonne()
        {
            return Main.data.Localization.GetGeneral("t");
        }
        public static string GetHP()
        {
            return Main.data.Localization.GetGeneral("hp");
        }
        /// <summary>
        /// Under 60 seconds it shows seconds only, and under an hour it shows minutes and seconds.
        /// From 3600 on it shows hours and minutes and drops the seconds: 125 gives 2 min 5 s, and
        /// 3725 gives 62 minutes, shown as 1 h 2 min.
        /// </summary>
        public static string GetTime(this int seconds)
        {
            if (seconds >= 60)
            {
                int minutes = seconds / 60;
                seconds %= 60;
                if (minutes >= 60)
                {
                    int hours = minutes / 60;
                    minutes %= 60;
                    return hours + Main.data.Localization.GetGeneral("unit_hour") + " " + minutes + Main.data.Localization.GetGeneral("unit_minute");
                }
                return minutes + Main.data.Localization.GetGeneral("unit_minute") + " " + seconds + Main.data.Localization.GetGeneral("unit_second");
            }
            return seconds + Main.data.Localization.GetGeneral("unit_second");
        }
        public static string GetTime(this float seconds)
        {
            // Rounds to hundredths first, so 59.996 becomes 60 and is shown as 1 min 0 s rather
            // than as seconds.
            seconds = (int)(seconds * 100 + 0.5f) / 100f;
            if (seconds >= 60)
            {
                int minutes = (int)seconds / 60;
                // The float remainder keeps its fraction: 125.5 gives 2 minutes and 5.5 seconds.
                seconds %= 60;
                if (minutes >= 60)
                {
                    int hours = minutes / 60;
                    minutes %= 60;
                    return hours + Main.data.Localization.GetGeneral("unit_hour") + " " + minutes + Main.data.Localization.GetGeneral("unit_minute");
                }
                return minutes + Main.data.Localization.GetGeneral("unit_minute") + " " + seconds + Main.data.Localization.GetGeneral("unit_second");
            }
            return seconds + Main.data.Localization.GetGeneral("unit_second");
        }
        /// <summary>
        /// Takes power in kilowatts and divides by 1000 at each step while the value is strictly
        /// above 1000, printing two decimals once scaled. For example, 2,500,000 becomes 2500, then
        /// 2.5 with the gw label, while exactly 1000 stays 1000 with the kw label.
        /// </summary>
        public static string GetPower(this long power)
        {
            if (power > 1000)
            {
                double converted = power / 1000d;
                if (converted > 1000)
                {
                    converted /= 1000;
                    if (converted > 1000)
                    {
                        return CleanNumber(converted / 1000d, 2) + Main.data.Localization.GetGeneral("tw");
                    }
                    return CleanNumber(converted, 2) + Main.data.Localization.GetGeneral("gw");
                }
                return CleanNumber(converted, 2) + Main.data.Localization.GetGeneral("mw");
            }
            return CleanNumber(power) + Main.data.Localization.GetGeneral("kw");
        }
    }
}
