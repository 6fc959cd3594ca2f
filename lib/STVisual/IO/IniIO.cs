using System.Globalization;
using System.Text;

namespace STVisual.IO
{
    /// <summary>
    /// Ini file: "[Section]" lines, "key=value" lines, ';' or '#' comments. Keys before any
    /// section line are in section "". Writing builds the file line by line in the order the
    /// Write calls come; reading looks keys up by section and name. Numbers use the invariant
    /// culture, string arrays are joined with '|'.
    /// </summary>
    public class IniIO
    {
        private readonly List<string> lines = new List<string>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private string section = "";

        public IniIO()
        {
        }

        /// <summary>Reads the file; a missing file gives an empty ini.</summary>
        public IniIO(string path)
        {
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                lines.Add(line);
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']')
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                values[Key(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        private static string Key(string section, string key) => (section ?? "") + "\n" + key;

        private string Get(string key, string section)
        {
            return values.TryGetValue(Key(section, key), out string value) ? value : null;
        }

        /// <summary>Whether the key is in any section.</summary>
        public bool Contains(string key)
        {
            string end = "\n" + key;
            foreach (string k in values.Keys)
                if (k.EndsWith(end, StringComparison.Ordinal)) return true;
            return false;
        }

        public bool ReadBool(string key) => ReadBool(key, false, "");
        public bool ReadBool(string key, bool default_value, string section)
        {
            string value = Get(key, section);
            return value != null && bool.TryParse(value, out bool result) ? result : default_value;
        }
        public int ReadInt(string key, int default_value, string section)
        {
            string value = Get(key, section);
            return value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : default_value;
        }
        public float ReadFloat(string key, float default_value, string section)
        {
            string value = Get(key, section);
            return value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : default_value;
        }
        public string ReadString(string key, string default_value, string section)
        {
            return Get(key, section) ?? default_value;
        }
        /// <summary>An empty value gives an empty array.</summary>
        public string[] ReadStringArray(string key, string[] default_value, string section)
        {
            string value = Get(key, section);
            if (value == null) return default_value;
            return value.Length == 0 ? Array.Empty<string>() : value.Split('|');
        }
        /// <summary>The value by enum member name; unknown names give the default.</summary>
        public object ReadEnum(Type type, string key, object default_value, string section)
        {
            string value = Get(key, section);
            return value != null && Enum.TryParse(type, value, true, out object result) && Enum.IsDefined(type, result) ? result : default_value;
        }

        public void WriteSection(string name)
        {
            section = name;
            lines.Add($"[{name}]");
        }
        public void WriteBlank()
        {
            lines.Add("");
        }
        public void WriteKey(string key, string value)
        {
            value ??= "";
            lines.Add($"{key}={value}");
            values[Key(section, key)] = value;
        }
        public void WriteKey(string key, bool value) => WriteKey(key, value.ToString());
        public void WriteKey(string key, int value) => WriteKey(key, value.ToString(CultureInfo.InvariantCulture));
        public void WriteKey(string key, float value) => WriteKey(key, value.ToString(CultureInfo.InvariantCulture));
        public void WriteKey(string key, Enum value) => WriteKey(key, value.ToString());
        public void WriteKey(string key, string[] value) => WriteKey(key, string.Join('|', value ?? Array.Empty<string>()));

        public void Save(string path) => Save(path, true);
        /// <summary>safe writes a temporary file first and then replaces the old one with it.</summary>
        public void Save(string path, bool safe)
        {
            string text = string.Join(Environment.NewLine, lines) + Environment.NewLine;
            if (!safe)
            {
                File.WriteAllText(path, text, Encoding.UTF8);
                return;
            }
            string temp = path + ".tmp";
            File.WriteAllText(temp, text, Encoding.UTF8);
            File.Move(temp, path, true);
        }
    }
}
