using System.Globalization;
using STVisual.Utility;

namespace STVisual.DefReader
{
    /// <summary>One "name = value" line. value is the text as written (without quotes).</summary>
    public class DefValue
    {
        public string name;
        public string value;

        public DefValue()
        {
        }
        public DefValue(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public int GetInt() => ParseInt(value);
        public float GetFloat() => ParseFloat(value);
        /// <summary>Items split at the separator and trimmed; an empty value gives no items.</summary>
        public string[] GetArray(char separator = ',') => Split(value, separator);
        public int[] GetIntArray(char separator) => Array.ConvertAll(Split(value, separator), ParseInt);
        public float[] GetFloatArray(char separator) => Array.ConvertAll(Split(value, separator), ParseFloat);

        internal static string[] Split(string text, char separator)
        {
            if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
            string[] items = text.Split(separator);
            for (int i = 0; i < items.Length; i++) items[i] = items[i].Trim();
            return items;
        }

        /// <summary>A plain number, or an equation (EquationParser) such as 60 * 60.</summary>
        internal static int ParseInt(string text)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)) return result;
            return EquationParser.GetInt(text);
        }
        internal static float ParseFloat(string text)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)) return result;
            return EquationParser.GetFloat(text);
        }

        public override string ToString() => $"{name} = {value}";
    }

    /// <summary>A problem in a definition file: File is the file (null for text), Path the block path.</summary>
    public class DefReaderException : Exception
    {
        public string File { get; private set; }
        public string Path { get; private set; }

        public DefReaderException(string message, string file, string path, Exception inner = null) : base(message, inner)
        {
            File = file;
            Path = path;
        }
    }
}
