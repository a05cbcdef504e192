/*
 * Load rebuilds an ordered list of sections from text, and lookups walk that list: the indexer
 * finds the first section by name, the section's indexer finds the first entry by key, and
 * GetString chains both, falling back to the default when either is missing. Nothing is written
 * back, and lookups find nothing until Load has run.
 */
using System.Collections;

namespace Ixdalin.Tools
{
    /// <summary>
    /// INI text: [Section] lines, Key=Value entries in file order, ';' and '#' lines are comments.
    /// Names compare case-insensitively. Load reads from the given content; FilePath only names it.
    /// </summary>
    internal class IniFile(string filePath)
    {
        public string FilePath { get; } = filePath;
        readonly List<Section> _Sections = new();
        public IEnumerable<Section> Sections => _Sections;

        public Section this[string name] => _Sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public string GetString(string section, string key, string defValue) => this[section]?.GetString(key, defValue) ?? defValue;

        public void Load(Stream stream)
        {
            // A byte order mark in the stream overrides the ANSI encoding, and leaveOpen leaves
            // closing the stream to the caller.
            using var reader = new StreamReader(stream, Constants.ANSIEncoding, true, 4096, leaveOpen: true);
            Load(reader);
        }

        public void Load(TextReader reader)
        {
            // Reloading replaces earlier content rather than adding to it.
            _Sections.Clear();
            Section section = null;
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                line = line.Trim();
                // Trimming first means indented comments are skipped too; a ';' after a value
                // stays part of it, e.g. "a=1 ;x" gives "1 ;x".
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith(']'))
                {
                    // A repeated section name adds a second section, which the name indexer never
                    // reaches.
                    _Sections.Add(section = new Section(line[1..^1].Trim()));
                    continue;
                }
                // Splitting at the first '=' keeps later ones in the value, e.g. "a=b=c" gives key
                // "a" and value "b=c"; a line without '=' becomes a key with an empty value.
                var eq = line.IndexOf('=');
                // Entries before the first section are dropped.
                if (section != null)
                    section.Entries.Add(eq < 0 ? new(line, string.Empty) : new(line[..eq].Trim(), line[(eq + 1)..].Trim()));
            }
        }

        public override string ToString() => FilePath ?? string.Empty;

        public class Section(string name) : IEnumerable<KeyValuePair<string, string>>
        {
            public string Name { get; } = name;
            internal readonly List<KeyValuePair<string, string>> Entries = new();

            /// <summary>
            /// The first entry with that key, or null.
            /// </summary>
            public string this[string key] => Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

            public string GetString(string key, string defValue) => this[key] ?? defValue;

            /// <summary>
            /// A missing key returns defValue without calling the conversion.
            /// </summary>
            public uint GetUInt(string key, uint defValue) => this[key] is string value ? value.ToUInt32(defValue) : defValue;

            public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => Entries.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => Entries.GetEnumerator();
        }
    }
}
