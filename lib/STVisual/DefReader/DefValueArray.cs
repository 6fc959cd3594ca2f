using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace STVisual.DefReader
{
    /// <summary>
    /// A named block of a definition file: its values ("key = value" lines, in file order) and
    /// its child blocks. Getters without a default give 0 / false / null for a missing key.
    /// </summary>
    public class DefValueArray
    {
        public string Name { get; set; }
        /// <summary>File the block was read from (null when made in code or read from text).</summary>
        public string File { get; private set; }
        public int Line { get; private set; }
        public DefValueArray Parent { get; internal set; }
        public GrowArray<DefValueArray> Children { get; private set; }
        public GrowArray<DefValue> Values { get; private set; }

        public DefValueArray(string file = null, int line = 0, string name = "")
        {
            File = file;
            Line = line;
            Name = name ?? "";
            Children = new GrowArray<DefValueArray>(4);
            Values = new GrowArray<DefValue>(8);
        }

        /// <summary>Block names from the top down, joined with ':' (as GetChild takes them).</summary>
        public string Path
        {
            get
            {
                string path = Name;
                for (DefValueArray p = Parent; p != null && p.Parent != null; p = p.Parent) path = p.Name + ":" + path;
                return Line > 0 ? $"{path} (line {Line})" : path;
            }
        }

        private DefReaderException Error(string message, Exception inner = null) => new DefReaderException(message, File, Path, inner);

        #region Children

        /// <summary>First child of that name; "A:B" goes through child A to its child B. Null when missing.</summary>
        public DefValueArray GetChild(string path)
        {
            DefValueArray current = this;
            foreach (string part in path.Split(':'))
            {
                DefValueArray found = null;
                for (int i = 0; i < current.Children.Count; i++)
                {
                    if (current.Children[i].Name == part)
                    {
                        found = current.Children[i];
                        break;
                    }
                }
                if (found == null) return null;
                current = found;
            }
            return current;
        }

        public DefValueArray[] GetChildArray(Regex name)
        {
            GrowArray<DefValueArray> result = new GrowArray<DefValueArray>(4);
            for (int i = 0; i < Children.Count; i++)
                if (name.IsMatch(Children[i].Name)) result.Add(Children[i]);
            return result.ToArray();
        }

        public string[] GetChildNameArray()
        {
            string[] names = new string[Children.Count];
            for (int i = 0; i < names.Length; i++) names[i] = Children[i].Name.Trim();
            return names;
        }

        #endregion

        #region Values

        public bool ContainsValue(string name) => Find(name) != null;

        private DefValue Find(string name)
        {
            for (int i = 0; i < Values.Count; i++)
                if (Values[i].name == name) return Values[i];
            return null;
        }

        /// <summary>The value of that name; a missing one gives a DefValue whose value is null.</summary>
        public DefValue GetValue(string name) => Find(name) ?? new DefValue(name, null);

        private string Raw(string name) => Find(name)?.value;

        public string GetString(string name) => Raw(name);
        public string GetString(string name, string default_value) => Raw(name) ?? default_value;

        /// <summary>Items split at ',' and trimmed.</summary>
        public string[] GetArray(string name) => GetArray(name, null);
        public string[] GetArray(string name, string[] default_value)
        {
            string v = Raw(name);
            return v == null ? default_value : DefValue.Split(v, ',');
        }

        public bool GetBool(string name) => GetBool(name, false);
        /// <summary>true/false, yes/no, on/off or 1/0, any case.</summary>
        public bool GetBool(string name, bool default_value)
        {
            string v = Raw(name);
            if (v == null) return default_value;
            switch (v.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
            }
            throw Error($"Value '{name}' = '{v}' is not a bool.");
        }

        public int GetInt(string name) => GetInt(name, 0);
        public int GetInt(string name, int default_value)
        {
            string v = Raw(name);
            return v == null ? default_value : Parse(name, v, DefValue.ParseInt);
        }

        public uint GetUInt(string name, int default_value)
        {
            string v = Raw(name);
            if (v == null) return (uint)default_value;
            return Parse(name, v, t => uint.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint u) ? u : (uint)EquationParser.GetFloat(t));
        }

        public float GetFloat(string name) => GetFloat(name, 0f);
        public float GetFloat(string name, float default_value)
        {
            string v = Raw(name);
            return v == null ? default_value : Parse(name, v, DefValue.ParseFloat);
        }

        /// <summary>Power in kW; a unit after the number may be kW, MW (x1000) or GW (x1000000).</summary>
        public long GetPower(string name)
        {
            string v = Raw(name);
            if (v == null) return 0;
            return Parse(name, v, t =>
            {
                t = t.Trim();
                int end = 0;
                while (end < t.Length && !char.IsLetter(t[end])) end++;
                double number = EquationParser.GetFloat(t[..end]);
                string unit = t[end..].Trim().ToLowerInvariant();
                if (unit == "mw") number *= 1000;
                else if (unit == "gw") number *= 1000000;
                else if (unit != "" && unit != "kw") throw new FormatException($"Unknown power unit '{unit}'.");
                return (long)Math.Round(number);
            });
        }

        /// <summary>The member of the enum type by name (any case), or by number.</summary>
        public object GetEnum(string name, object default_value, Type type)
        {
            string v = Raw(name);
            if (v == null) return default_value;
            if (Enum.TryParse(type, v.Trim(), true, out object result)) return result;
            throw Error($"Value '{name}' = '{v}' is not one of {string.Join(", ", Enum.GetNames(type))}.");
        }

        public int[] GetIntArray(string name) => GetIntArray(name, null);
        public int[] GetIntArray(string name, int[] default_value)
        {
            string v = Raw(name);
            return v == null ? default_value : Parse(name, v, t => Array.ConvertAll(DefValue.Split(t, ','), DefValue.ParseInt));
        }

        /// <summary>Like GetIntArray, and an item "a..b" gives every number from a to b. Null when missing.</summary>
        public int[] GetIntArrayParsed(string name)
        {
            string v = Raw(name);
            if (v == null) return null;
            return Parse(name, v, t =>
            {
                GrowArray<int> result = new GrowArray<int>(8);
                foreach (string item in DefValue.Split(t, ','))
                {
                    int range = item.IndexOf("..", StringComparison.Ordinal);
                    if (range < 0)
                    {
                        result.Add(DefValue.ParseInt(item));
                        continue;
                    }
                    int from = DefValue.ParseInt(item[..range]), to = DefValue.ParseInt(item[(range + 2)..]);
                    for (int i = from; from <= to ? i <= to : i >= to; i += from <= to ? 1 : -1) result.Add(i);
                }
                return result.ToArray();
            });
        }

        public float[] GetFloatArray(string name, float[] default_value)
        {
            string v = Raw(name);
            return v == null ? default_value : Parse(name, v, t => Array.ConvertAll(DefValue.Split(t, ','), DefValue.ParseFloat));
        }

        /// <summary>Numbers in threes; null when missing.</summary>
        public Vector3[] GetVector3Array(string name)
        {
            float[] f = GetFloatArray(name, null);
            if (f == null) return null;
            Vector3[] result = new Vector3[f.Length / 3];
            for (int i = 0; i < result.Length; i++) result[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
            return result;
        }

        /// <summary>Numbers in fours; null when missing.</summary>
        public Vector4[] GetVector4Array(string name)
        {
            float[] f = GetFloatArray(name, null);
            if (f == null) return null;
            Vector4[] result = new Vector4[f.Length / 4];
            for (int i = 0; i < result.Length; i++) result[i] = new Vector4(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3]);
            return result;
        }

        /// <summary>"x1, y1, x2, y2".</summary>
        public VectorRectangle GetVectorRectangle(string name, VectorRectangle default_value)
        {
            float[] f = GetFloatArray(name, null);
            if (f == null) return default_value;
            if (f.Length != 4) throw Error($"Value '{name}' needs 4 numbers (x1, y1, x2, y2).");
            return new VectorRectangle(f[0], f[1], f[2], f[3]);
        }

        private T Parse<T>(string name, string value, Func<string, T> parse)
        {
            try
            {
                return parse(value);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw Error($"Value '{name}' = '{value}' cannot be read: {e.Message}", e);
            }
        }

        #endregion

        #region Writing

        /// <summary>Sets the value, replacing one of the same name.</summary>
        public void Write(string name, string value)
        {
            DefValue v = Find(name);
            if (v != null) v.value = value;
            else Values.Add(new DefValue(name, value));
        }
        public void Write(string name, bool value) => Write(name, value ? "true" : "false");
        public void Write(string name, int value) => Write(name, value.ToString(CultureInfo.InvariantCulture));
        public void Write(string name, long value) => Write(name, value.ToString(CultureInfo.InvariantCulture));
        public void Write(string name, float value) => Write(name, value.ToString(CultureInfo.InvariantCulture));

        #endregion

        #region Merging

        /// <summary>
        /// Merges the other block into this one: each value is set (replace true) or only added
        /// when missing (replace false); each child is merged into this block's first child of the
        /// same name, or added. The "edit" flag itself is not copied.
        /// </summary>
        public void AddOrReplaceInformation(DefValueArray other, bool replace)
        {
            for (int i = 0; i < other.Values.Count; i++)
            {
                DefValue v = other.Values[i];
                if (v.name == "edit") continue;
                DefValue mine = Find(v.name);
                if (mine == null) Values.Add(new DefValue(v.name, v.value));
                else if (replace) mine.value = v.value;
            }
            for (int i = 0; i < other.Children.Count; i++)
            {
                DefValueArray child = other.Children[i];
                DefValueArray mine = GetChild(child.Name);
                if (mine == null || child.Name.Contains(':'))
                {
                    DefValueArray copy = child.Copy();
                    copy.Parent = this;
                    Children.Add(copy);
                }
                else mine.AddOrReplaceInformation(child, replace);
            }
        }

        public DefValueArray Copy()
        {
            DefValueArray copy = new DefValueArray(File, Line, Name);
            for (int i = 0; i < Values.Count; i++) copy.Values.Add(new DefValue(Values[i].name, Values[i].value));
            for (int i = 0; i < Children.Count; i++)
            {
                DefValueArray child = Children[i].Copy();
                child.Parent = copy;
                copy.Children.Add(child);
            }
            return copy;
        }

        /// <summary>
        /// Resolves "inherit = other": the block named other in the list (by its "name" value, or
        /// by block name) gives this block every value and child it lacks. Chains are followed;
        /// a loop or an unknown name is an error.
        /// </summary>
        public void FinishLoading(GrowArray<DefValueArray> all)
        {
            FinishLoading(all, 0);
        }

        private void FinishLoading(GrowArray<DefValueArray> all, int depth)
        {
            string inherit = GetString("inherit");
            if (inherit == null) return;
            inherit = inherit.Trim();
            if (depth > 32) throw Error($"'inherit = {inherit}' goes round in a loop.");
            DefValueArray source = null;
            for (int i = 0; i < all.Count && source == null; i++)
            {
                if (all[i] != this && (all[i].GetString("name", null)?.Trim() == inherit || all[i].Name == inherit)) source = all[i];
            }
            if (source == null) throw Error($"'inherit = {inherit}' names no definition.");
            source.FinishLoading(all, depth + 1);
            Values.Remove(v => v.name == "inherit");
            bool named = ContainsValue("name");
            AddOrReplaceInformation(source, false);
            // The source's name is never taken over.
            if (!named) Values.Remove(v => v.name == "name");
        }

        #endregion

        public override string ToString() => $"{Name} ({Values.Count} values, {Children.Count} children)";
    }
}
