/*
 * Parses a brace-nested text format of name = value lines and named blocks into a tree of
 * DefValueArray objects, and writes such a tree back out. Get decides whether its argument is a
 * file or the text itself. One Parser instance then walks the text once with a shared position and
 * line counter: ParseBody loops over items, and ParseItem recurses into child blocks. Blocks named
 * "@if" or "@ifnot" are merged into their parent only when their condition matches the given
 * constants. DefValueWriter emits the same syntax and quotes whatever the parser would otherwise
 * read differently.
 */
using System.Text;

namespace STVisual.DefReader
{
    /// <summary>
    /// Reads the definition format (see FORMAT.md). Get returns the file's top level as a block
    /// with an empty name: top-level values in Values, top-level blocks in Children.
    /// </summary>
    public static class DefValueParser
    {
        public static DefValueArray Get(string path_or_text) => Get(path_or_text, false, null, null);
        public static DefValueArray Get(string path_or_text, bool relative_paths) => Get(path_or_text, relative_paths, null, null);
        /// <summary>
        /// path_or_text: a file path, or else the text itself. relative_paths: values starting
        /// with "./" or "../" become full paths from the file's folder. name: name of the
        /// returned top block (null for ""). constants: the names "@if" blocks test.
        /// </summary>
        public static DefValueArray Get(string path_or_text, bool relative_paths, string name, string[] constants)
        {
            string file = FindFile(path_or_text);
            string text = file != null ? File.ReadAllText(file) : path_or_text;
            // Relative paths are resolved only when the input came from a file, since raw text has
            // no folder.
            Parser parser = new Parser(text, file, relative_paths && file != null ? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file)) : null, constants);
            DefValueArray root = new DefValueArray(file, 0, name ?? "");
            parser.ParseBody(root, true);
            return root;
        }

        /// <summary>The top-level blocks of the file.</summary>
        public static DefValueArray[] GetChildren(string path_or_text, bool relative_paths, string name, string[] constants)
        {
            return Get(path_or_text, relative_paths, name, constants).Children.ToArray();
        }

        private static string FindFile(string path_or_text)
        {
            if (path_or_text == null) throw new DefReaderException("No definition given.", null, "");
            // Text with a line break, or longer than 4096 characters, is never probed as a path;
            // any other string that names no existing file is parsed as definition text.
            if (path_or_text.Length > 4096 || path_or_text.IndexOf('\n') >= 0) return null;
            if (File.Exists(path_or_text)) return path_or_text;
            // Paths written with Windows separators.
            string fixed_path = path_or_text.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            return File.Exists(fixed_path) ? fixed_path : null;
        }

        private class Parser
        {
            private readonly string text;
            private readonly string file;
            private readonly string folder;
            private readonly HashSet<string> constants = new HashSet<string>();
            private int pos;
            private int line = 1;

            public Parser(string text, string file, string folder, string[] constants)
            {
                this.text = text;
                this.file = file;
                this.folder = folder;
                // Constants are trimmed and unquoted the same way as @if conditions, so a constant
                // matches whether it was given with or without surrounding quotes.
                if (constants != null)
                    foreach (string c in constants) this.constants.Add(Unquote(c));
            }

            private static string Unquote(string c)
            {
                c = c.Trim();
                return c.Length >= 2 && c[0] == '"' && c[^1] == '"' ? c[1..^1] : c;
            }

            private DefReaderException Error(string message, DefValueArray block)
            {
                string path = block.Path;
                return new DefReaderException($"{message} (line {line})", file, path);
            }

            private bool End => pos >= text.Length;
            private char Current => text[pos];

            private void Next()
            {
                // Only Next crosses a line end and counts it. SkipSpaces and SkipLine advance pos
                // directly, but both stop before '\n', so the line counter stays correct.
                if (text[pos] == '\n') line++;
                pos++;
            }

            // Spaces and tabs, not line ends.
            private void SkipSpaces()
            {
                while (!End && Current != '\n' && char.IsWhiteSpace(Current)) pos++;
            }

            // Whitespace, line ends and comment lines.
            private void SkipBlank()
            {
                while (!End)
                {
                    // Whitespace goes through Next so that line ends are counted. A '#' or '//'
                    // comment is skipped up to its line end, and the next pass consumes that '\n'.
                    if (char.IsWhiteSpace(Current)) Next();
                    else if (Current == '#' || (Current == '/' && pos + 1 < text.Length && text[pos + 1] == '/')) SkipLine();
                    else return;
                }
            }

            private void SkipLine()
            {
                while (!End && Current != '\n') pos++;
            }

            /// <summary>
            /// The top level ends only at the end of the text and rejects a stray '}'. A nested
            /// block ends only at its '}' and fails if the text runs out first.
            /// </summary>
            public void ParseBody(DefValueArray block, bool top)
            {
                while (true)
                {
                    SkipBlank();
                    if (End)
                    {
                        if (!top) throw Error($"Block '{block.Name}' is not closed with '}}'", block);
                        return;
                    }
                    if (Current == '}')
                    {
                        if (top) throw Error("'}' without a block to close", block);
                        Next();
                        return;
                    }
                    ParseItem(block);
                }
            }

            private void ParseItem(DefValueArray block)
            {
                // Taken before the name is read, so a block records the line its name starts on
                // even when its '{' comes later.
                int item_line = line;
                // Checked before ReadName consumes the quote, so a quoted name such as "@if x" is
                // an ordinary block and never a condition.
                bool quoted = Current == '"';
                string name = ReadName(block);
                SkipSpaces();
                if (!End && Current == '=')
                {
                    Next();
                    // An '=' with nothing before it, as in a line "= 5", gives an empty name and
                    // is rejected.
                    if (name.Length == 0) throw Error("Value without a name", block);
                    block.Values.Add(new DefValue(name, ReadValue(block)));
                    return;
                }
                if (End || Current != '{')
                {
                    // A name alone: a block with no content, unless its '{' follows on a later line.
                    int save_pos = pos, save_line = line;
                    // Looks ahead across blank and comment lines for a '{'. If none comes,
                    // position and line are restored so the next word is parsed as its own item.
                    // Thus 'road' and 'rail' on separate lines give two empty blocks, while 'road'
                    // followed by '{' on the next line opens one block.
                    SkipBlank();
                    if (End || Current != '{')
                    {
                        pos = save_pos;
                        line = save_line;
                        AddChild(block, new DefValueArray(file, item_line, name));
                        return;
                    }
                }
                Next();
                if (!quoted && name.StartsWith("@if", StringComparison.Ordinal))
                {
                    bool negate = name.StartsWith("@ifnot", StringComparison.Ordinal);
                    // Every "@ifnot" name also starts with "@if", so the length of the cut comes
                    // from negate: "@ifnot X" cuts 6 characters and tests X negated, and "@if X"
                    // cuts 3.
                    string condition = Unquote(name[(negate ? 6 : 3)..]);
                    DefValueArray temp = new DefValueArray(file, item_line, block.Name);
                    temp.Parent = block.Parent;
                    // The body is parsed in full whether or not the condition holds, so its braces
                    // are always consumed. temp takes the enclosing block's name and Parent.
                    ParseBody(temp, false);
                    // The body is included when the constant is present and negate is false, or
                    // when it is absent and negate is true. Its values and children go to the
                    // enclosing block in their written order, and the children are reparented
                    // there.
                    if (constants.Contains(condition) != negate)
                    {
                        for (int i = 0; i < temp.Values.Count; i++) block.Values.Add(temp.Values[i]);
                        for (int i = 0; i < temp.Children.Count; i++) AddChild(block, temp.Children[i]);
                    }
                    return;
                }
                DefValueArray child = new DefValueArray(file, item_line, name);
                AddChild(block, child);
                ParseBody(child, false);
            }

            private static void AddChild(DefValueArray block, DefValueArray child)
            {
                child.Parent = block;
                block.Children.Add(child);
            }

            private string ReadName(DefValueArray block)
            {
                // An unquoted name runs up to '=', '{', '}' or the line end and is then trimmed,
                // so it may contain inner spaces. It may also be empty, for example before a bare
                // '{'.
                if (Current == '"') return ReadQuoted(block);
                int start = pos;
                while (!End && Current != '=' && Current != '{' && Current != '}' && Current != '\n') pos++;
                return text[start..pos].Trim();
            }

            private string ReadValue(DefValueArray block)
            {
                SkipSpaces();
                if (!End && Current == '"')
                {
                    string quoted = ReadQuoted(block);
                    SkipSpaces();
                    if (!End && Current != '\n' && Current != '#' && !(Current == '/' && pos + 1 < text.Length && text[pos + 1] == '/'))
                        throw Error("Text after a quoted value", block);
                    // A quoted value may be followed only by spaces and a comment; the rest of the
                    // line is then skipped.
                    SkipLine();
                    return quoted;
                }
                int start = pos;
                // An unquoted value takes the whole rest of the line, including any '#' or '//'.
                // It is then trimmed of spaces and a trailing '\r'.
                SkipLine();
                string value = text[start..pos].Trim();
                // Only unquoted values are resolved: with folder /mods/a, "./tex.png" becomes
                // /mods/a/tex.png. Quoted values return earlier and stay as written.
                if (folder != null && (value.StartsWith("./", StringComparison.Ordinal) || value.StartsWith("../", StringComparison.Ordinal)))
                    value = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, value));
                return value;
            }

            private string ReadQuoted(DefValueArray block)
            {
                int start_line = line;
                Next();
                StringBuilder builder = new StringBuilder();
                while (true)
                {
                    if (End)
                    {
                        // The error reports the line where the quote opened, not the line at the
                        // end of the text.
                        line = start_line;
                        throw Error("Quoted text is not closed", block);
                    }
                    char c = Current;
                    Next();
                    if (c == '"') return builder.ToString();
                    // Carriage returns are dropped, so quoted text spanning CRLF lines holds plain
                    // '\n' breaks.
                    if (c == '\r') continue;
                    // A backslash as the very last character is kept as itself; the loop then
                    // reaches End and reports the quote as unclosed.
                    if (c != '\\' || End)
                    {
                        builder.Append(c);
                        continue;
                    }
                    char e = Current;
                    Next();
                    builder.Append(e switch { 'n' => '\n', 't' => '\t', '"' => '"', '\\' => '\\', _ => throw Error($"Unknown escape '\\{e}'", block) });
                }
            }
        }
    }

    /// <summary>Writes blocks in the format DefValueParser reads back.</summary>
    public class DefValueWriter
    {
        /// <summary>
        /// Output accumulates across Write calls; Save and ToString return everything written so
        /// far.
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder();

        /// <summary>Writes the block's values and children at the top level (the block's own name is not written).</summary>
        public void Write(DefValueArray array)
        {
            WriteBody(array, 0);
        }

        public void Save(string path)
        {
            File.WriteAllText(path, builder.ToString());
        }

        public override string ToString() => builder.ToString();

        private void WriteBody(DefValueArray array, int depth)
        {
            string indent = new string('\t', depth);
            for (int i = 0; i < array.Values.Count; i++)
            {
                DefValue v = array.Values[i];
                // Entries whose value is null are not written, so they are absent when the text is
                // read back.
                if (v.value == null) continue;
                builder.Append(indent).Append(Text(v.name, true)).Append(" = ").Append(Text(v.value, false)).Append('\n');
            }
            for (int i = 0; i < array.Children.Count; i++)
            {
                DefValueArray child = array.Children[i];
                builder.Append(indent).Append(Text(child.Name, true)).Append(" {");
                // A child with no content is written as "name {}", which the parser reads back as
                // an empty block.
                if (child.Values.Count == 0 && child.Children.Count == 0)
                {
                    builder.Append("}\n");
                    continue;
                }
                builder.Append('\n');
                WriteBody(child, depth + 1);
                builder.Append(indent).Append("}\n");
            }
        }

        /// <summary>Quotes text the parser would not read back as it is.</summary>
        private static string Text(string text, bool name)
        {
            // Quoting covers what the parser would otherwise change: surrounding spaces it trims,
            // a leading quote, comment mark or "@if", and "./" or "../" that it would resolve.
            // Names are also quoted when they contain '=', braces, line breaks or a backslash.
            // Values need quoting only for line breaks, since an unquoted value runs to the line
            // end.
            bool quote = text.Length == 0 || text.Trim() != text || text[0] == '"' || text[0] == '#' || text.StartsWith("//", StringComparison.Ordinal)
                || text.StartsWith("@if", StringComparison.Ordinal) || text.StartsWith("./", StringComparison.Ordinal) || text.StartsWith("../", StringComparison.Ordinal)
                || text.IndexOfAny(name ? new[] { '=', '{', '}', '\n', '\r', '\\' } : new[] { '\n', '\r' }) >= 0;
            if (!quote) return text;
            // Backslashes are escaped first, so the backslashes added for quotes, newlines and
            // tabs are not doubled.
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }
    }
}
