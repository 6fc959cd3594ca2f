/*
 * Evaluates an arithmetic expression by recursive descent over a shared position. Sum handles +
 * and -, Product handles * / %, Unary handles signs, Power handles ^, and Primary handles numbers
 * and brackets; each level calls the next tighter one. Evaluate turns any FormatException raised
 * along the way into 0. Solve rejects leftover text, so a partial parse never counts.
 */
using System;
using System.Globalization;

namespace STVisual.Utility
{
    /// <summary>
    /// Evaluates arithmetic text: numbers (invariant culture, "." decimals), + - * / % ^,
    /// unary minus and brackets, with the usual precedence (^ binds right). Spaces are ignored.
    /// Anything else gives 0, which the callers' checks on their values pass over (the console's
    /// commands ignore a zoom or size of 0).
    /// </summary>
    public static class EquationParser
    {
        public static float GetFloat(string text) => (float)Evaluate(text);

        /// <summary>The result rounded to the nearest whole number.</summary>
        public static int GetInt(string text) => (int)Math.Round(Evaluate(text));

        private static double Evaluate(string text)
        {
            try { return Solve(text); }
            catch (FormatException) { return 0; }
        }

        private static double Solve(string text)
        {
            if (text == null) throw new FormatException("No equation given.");
            // Plain numbers need no parsing pass.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain)) return plain;
            int pos = 0;
            double value = Sum(text, ref pos);
            Skip(text, ref pos);
            // Text left after a full expression, such as "2 3" or "4)", is an error, so the result
            // is 0 rather than a partial value.
            if (pos < text.Length) throw new FormatException($"Unexpected '{text[pos]}' in \"{text}\".");
            return value;
        }

        private static void Skip(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        private static double Sum(string text, ref int pos)
        {
            double value = Product(text, ref pos);
            // Loops rather than recursing on the right, so subtraction groups from the left:
            // 10-4-3 is 3.
            while (true)
            {
                Skip(text, ref pos);
                if (pos >= text.Length) return value;
                char c = text[pos];
                if (c == '+') { pos++; value += Product(text, ref pos); }
                else if (c == '-') { pos++; value -= Product(text, ref pos); }
                else return value;
            }
        }

        private static double Product(string text, ref int pos)
        {
            double value = Unary(text, ref pos);
            // Groups from the left the same way, so 8/2/2 is 2. Division by zero follows double
            // arithmetic, so 8/0 is infinity and raises no error.
            while (true)
            {
                Skip(text, ref pos);
                if (pos >= text.Length) return value;
                char c = text[pos];
                if (c == '*') { pos++; value *= Unary(text, ref pos); }
                else if (c == '/') { pos++; value /= Unary(text, ref pos); }
                else if (c == '%') { pos++; value %= Unary(text, ref pos); }
                else return value;
            }
        }

        // Sign before a power: -2^2 is -4.
        private static double Unary(string text, ref int pos)
        {
            Skip(text, ref pos);
            // Signs may repeat, so --3 is 3 and +-3 is -3.
            if (pos < text.Length && text[pos] == '-') { pos++; return -Unary(text, ref pos); }
            if (pos < text.Length && text[pos] == '+') { pos++; return Unary(text, ref pos); }
            return Power(text, ref pos);
        }

        private static double Power(string text, ref int pos)
        {
            double value = Primary(text, ref pos);
            Skip(text, ref pos);
            if (pos < text.Length && text[pos] == '^')
            {
                pos++;
                // The exponent is parsed through Unary, which reaches Power again, so ^ groups
                // from the right and may carry a sign: 2^3^2 is 512 and 2^-1 is 0.5.
                return Math.Pow(value, Unary(text, ref pos));
            }
            return value;
        }

        private static double Primary(string text, ref int pos)
        {
            Skip(text, ref pos);
            if (pos >= text.Length) throw new FormatException($"Equation \"{text}\" ends too early.");
            if (text[pos] == '(')
            {
                pos++;
                double value = Sum(text, ref pos);
                Skip(text, ref pos);
                if (pos >= text.Length || text[pos] != ')') throw new FormatException($"Missing ')' in \"{text}\".");
                pos++;
                return value;
            }
            // Digits and dots are taken greedily. A run like "1.2.3" is then refused by
            // double.Parse, whose FormatException makes the whole result 0.
            int start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
            // Exponent of a number such as 1e5.
            if (pos > start && pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
            {
                int e = pos + 1;
                // An 'e' with no digits after it, as in "2e", is left unread, and Solve then
                // rejects it as leftover text.
                if (e < text.Length && (text[e] == '-' || text[e] == '+')) e++;
                if (e < text.Length && char.IsDigit(text[e]))
                {
                    pos = e;
                    while (pos < text.Length && char.IsDigit(text[pos])) pos++;
                }
            }
            // pos is still inside the text here, since the end was checked above. Any character
            // that cannot start a number or bracket, such as a letter, ends the parse here.
            if (start == pos) throw new FormatException($"Unexpected '{text[pos]}' in \"{text}\".");
            return double.Parse(text.AsSpan(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
