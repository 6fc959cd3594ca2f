/*
 * Extension helpers that turn definition entries into engine types. Each GetX on a DefValueArray
 * looks up the entry by name and returns the given default when it has no value; otherwise it
 * hands the DefValue to the matching parser, which splits comma-separated numbers and builds a
 * color, vector, rectangle or version. GetPath resolves asset file paths, and GetPower reads a
 * number with an optional unit suffix. The Write overloads work the other way for colors and
 * vectors, appending a new comma-separated entry.
 */
using Sweet_Transit.CustomGraphics;
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.Entity.AdvancedTerrain;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.GameData.DefReader
{
    public static class DefValueUtility
    {
        /// <summary>
        /// Returns null when no child exists at the path, rather than building an empty sprite.
        /// </summary>
        public static SpriteDirectional? GetSpriteDirectional(this DefValueArray value_array, SpriteLayer layer, string name_path, Data data)
        {
            var result = value_array.GetChild(name_path);
            if (result != null)
                return SpriteDirectional.Get(layer, result, data);
            return null;
        }
        public static DynamicSprite? GetDynamicSprite(this DefValueArray value_array, SpriteLayer layer, string name_path, Data data)
        {
            var result = value_array.GetChild(name_path);
            if (result != null)
                return DynamicSprite.Get(layer, result, data);
            return null;
        }

        /// <summary>
        /// Only a missing value selects the default; text that is present but malformed still goes
        /// to the parser.
        /// </summary>
        public static Color GetColor(this DefValueArray value_array, string name, Color default_value = default)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetColor();
        }
        public static Color[] GetColorArray(this DefValueArray value_array, string name, Color[] default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetColorArray();
        }
        public static Version GetVersion(this DefValueArray value_array, string name, Version default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetVersion();
        }
        public static Vector2 GetVector2(this DefValueArray value_array, string name, Vector2 default_value = default)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetVector2();
        }
        public static Vector3 GetVector3(this DefValueArray value_array, string name, Vector3 default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetVector3();
        }
        public static Vector3[] GetVector3Array(this DefValueArray value_array, string name, Vector3[] default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetVector3Array();
        }
        public static Vector4 GetVector4(this DefValueArray value_array, string name, Vector4 default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetVector4();
        }
        public static Vector4[] GetVector4Array(this DefValueArray value_array, string name, Vector4[] default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetVector4Array();
        }
        public static Rectangle GetRectangle(this DefValueArray value_array, string name, Rectangle default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetRectangle();
        }
        public static long GetPower(this DefValueArray value_array, string name, long default_value)
        {
            DefValue v = value_array.GetValue(name);
            if (v.value == null)
                return default_value;
            return v.GetPower();
        }
        public static string GetPath(this DefValueArray value_array, string name, Data data)
        {
            // Backslashes are turned into the platform separator after resolving, so definitions
            // may use either style.
            return GetPath(value_array.GetValue(name).value, name, data).Replace('\\', Data.Sp);
        }
        /// <summary>
        /// With a local_path set, a file under it is preferred. For a .png name, the .rsu file and
        /// then the .rsw file with the same base are also tried. Otherwise, or if none of these
        /// exists, Loading.GetValidFile is asked in the same order, falling back to the given path.
        /// A null path returns name.
        /// </summary>
        public static string GetPath(this string? path_part, string name, Data data)
        {
            if (data.local_path != null)
            {
                if (path_part == null)
                    return name;
                string full = data.local_path + Data.Sp + path_part.Trim();
                if (System.IO.File.Exists(full))
                    return full;

                if (System.IO.Path.GetExtension(full) == ".png")
                {
                    string replace = full.Replace(".png", ".rsu");
                    if (System.IO.File.Exists(replace))
                        return replace;

                    replace = full.Replace(".png", ".rsw");
                    if (System.IO.File.Exists(replace))
                        return replace;
                }
            }

            if (path_part == null)
                return name;
            if (System.IO.Path.GetExtension(path_part) == ".png")
            {
                path_part = path_part.Trim();
                return Loading.GetValidFile(path_part) ?? Loading.GetValidFile(path_part.Replace(".png", ".rsu"))
                    ?? Loading.GetValidFile(path_part.Replace(".png", ".rsw")) ?? path_part;
            }
            return Loading.GetValidFile(path_part.Trim()) ?? path_part;
        }

        public static void Write(this DefValueArray value_array, string name, Color value)
        {
            DefValue entry = new DefValue();
            entry.name = name;
            // Only RGB is written, so alpha is dropped; GetColor reads the three numbers back as
            // an opaque color.
            entry.value = $"{value.R}, {value.G}, {value.B}";
            value_array.Values.Add(entry);
        }
        public static void Write(this DefValueArray value_array, string name, Vector3 value)
        {
            DefValue entry = new DefValue();
            entry.name = name;
            entry.value = $"{value.X}, {value.Y}, {value.Z}";
            value_array.Values.Add(entry);
        }

        public static Color GetColor(this DefValue value)
        {
            // Three numbers give RGB and four give RGBA; any other count yields white.
            int[] numbers = value.GetIntArray(',');
            return numbers.Length switch {
                3 => new Color(numbers[0], numbers[1], numbers[2]),
                4 => new Color(numbers[0], numbers[1], numbers[2], numbers[3]),
                _ => Color.White
            };
        }
        public static Color[] GetColorArray(this DefValue value)
        {
            int[] numbers = value.GetIntArray(',');
            Color[]? result = null;
            // The multiple-of-three case is checked first, so 12 numbers make four RGB colors, not
            // three RGBA ones. A count that divides by neither 3 nor 4 returns null.
            if (numbers.Length % 3 == 0)
            {
                result = new Color[numbers.Length / 3];
                for (int i = 0, s = 0; i < result.Length; i++, s += 3)
                {
                    result[i] = new Color(numbers[s], numbers[s + 1], numbers[s + 2]);
                }
            }
            else if (numbers.Length % 4 == 0)
            {
                result = new Color[numbers.Length / 4];
                for (int i = 0, s = 0; i < result.Length; i++, s += 4)
                {
                    result[i] = new Color(numbers[s], numbers[s + 1], numbers[s + 2], numbers[s + 3]);
                }
            }
            return result!;
        }
        public static Version GetVersion(this DefValue value)
        {
            // Missing parts become 0, so "1, 2" gives (1, 2, 0); zero numbers, or more than three,
            // give a default Version.
            int[] numbers = value.GetIntArray(',');
            return numbers.Length switch {
                3 => new Version((uint)numbers[0], (uint)numbers[1], (uint)numbers[2]),
                2 => new Version((uint)numbers[0], (uint)numbers[1], 0),
                1 => new Version((uint)numbers[0], 0, 0),
                _ => new()
            };
        }
        public static Vector2 GetVector2(this DefValue value)
        {
            float[] numbers = value.GetFloatArray(',');
            // Needs at least two numbers, and extra numbers are ignored; fewer than two throws on
            // the index.
            return new Vector2(numbers[0], numbers[1]);
        }
        public static Vector3 GetVector3(this DefValue value)
        {
            float[] numbers = value.GetFloatArray(',');
            return new Vector3(numbers[0], numbers[1], numbers[2]);
        }
        public static Vector3[] GetVector3Array(this DefValue value)
        {
            float[] numbers = value.GetFloatArray(',');
            // Integer division drops trailing numbers that don't fill a whole vector: 7 numbers
            // give two vectors.
            var result = new Vector3[numbers.Length / 3];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Vector3(numbers[i * 3], numbers[i * 3 + 1], numbers[i * 3 + 2]);
            return result;
        }
        public static Vector4 GetVector4(this DefValue value)
        {
            float[] numbers = value.GetFloatArray(',');
            return new Vector4(numbers[0], numbers[1], numbers[2], numbers[3]);
        }
        public static Vector4[] GetVector4Array(this DefValue value)
        {
            float[] numbers = value.GetFloatArray(',');
            var result = new Vector4[numbers.Length / 4];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Vector4(numbers[i * 4], numbers[i * 4 + 1], numbers[i * 4 + 2], numbers[i * 4 + 3]);
            return result;
        }
        public static Rectangle GetRectangle(this DefValue value)
        {
            int[] numbers = value.GetIntArray(',');
            // The numbers are read in the order x, y, width, height, as the Rectangle constructor
            // takes them.
            return new Rectangle(numbers[0], numbers[1], numbers[2], numbers[3]);
        }
        public static long GetPower(this DefValue value)
        {
            return GetPower(value.value!);
        }
        public static long GetPower(string text)
        {
            // Splits at the first letter: "3MW" gives the number "3" and the unit "mw", so the
            // result is 3000. A value without letters keeps the plain number.
            string number = text;
            for (int i = 0; i < number.Length; i++)
            {
                if (char.IsLetter(number[i]))
                {
                    number = number[0..i];
                    break;
                }
            }
            long result = EquationParser.GetInt(number);
            // The unit match ignores case; only mw and gw scale the number, and any other suffix
            // leaves it as is.
            string unit = text.Replace(number, "").Trim().ToLower();
            if (unit == "mw")
                result *= 1000;
            else if (unit == "gw")
                result *= 1000000;
            return result;
        }
    }
}
