using System.Globalization;
using Microsoft.Xna.Framework;

namespace STMG.Utility
{
    public static class ColorUtility
    {
        /// <summary> top drawn over bottom with top's alpha ("over"). </summary>
        public static Color Blend(Color top, Color bottom)
        {
            int a = top.A, ia = 255 - a;
            return new Color(
                (top.R * a + bottom.R * ia) / 255,
                (top.G * a + bottom.G * ia) / 255,
                (top.B * a + bottom.B * ia) / 255,
                a + bottom.A * ia / 255);
        }

        public static Color Lerp(Color a, Color b, float amount) => Color.Lerp(a, b, amount);

        /// <summary> Channel by channel product, as a tint works. </summary>
        public static Color Multiply(this Color a, Color b)
        {
            return new Color(a.R * b.R / 255, a.G * b.G / 255, a.B * b.B / 255, a.A * b.A / 255);
        }

        /// <summary> "RRGGBB" (as GetColorFromHex reads it back). </summary>
        public static string GetHex(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary> "RRGGBB", opaque; characters that are not hex digits count as 0. </summary>
        public static Color GetColorFromHex(ReadOnlySpan<char> hex)
        {
            return new Color(Channel(hex, 0), Channel(hex, 2), Channel(hex, 4));
        }

        private static int Channel(ReadOnlySpan<char> hex, int start)
        {
            if (hex.Length < start + 2 || !int.TryParse(hex.Slice(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
                return 0;
            return value;
        }
    }
}
