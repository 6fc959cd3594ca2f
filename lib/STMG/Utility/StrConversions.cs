using System.Globalization;

namespace STMG.Utility
{
    // Numbers for display: thousands grouped with ',', decimals cut (not rounded) and trailing zeros dropped.
    public static class StrConversions
    {
        public static string CleanNumber(int number) => number.ToString("#,0", CultureInfo.InvariantCulture);

        public static string CleanNumber(float number) => CleanNumber(number, 2);

        public static string CleanNumber(double number, int numbers_behind = 1)
        {
            double scale = Math.Pow(10, numbers_behind);
            double cut = Math.Truncate(number * scale) / scale;
            return cut.ToString("#,0." + new string('#', numbers_behind), CultureInfo.InvariantCulture);
        }

        public static string CleanNumberWithPlus(int number) => (number > 0 ? "+" : "") + CleanNumber(number);

        public static string CleanNumberWithPlus(float number) => (number > 0 ? "+" : "") + CleanNumber(number);

        /// <summary> 0.25 gives "25%". </summary>
        public static string Percent(float value) => CleanNumber((int)Math.Round(value * 100)) + "%";

        public static string PercentClamped(float value) => Percent(Math.Clamp(value, 0, 1));

        /// <summary> A change with its sign: 0.25 gives "+25%", -0.1 gives "-10%". </summary>
        public static string PercentChange(float value) => (value > 0 ? "+" : "") + Percent(value);
    }
}
