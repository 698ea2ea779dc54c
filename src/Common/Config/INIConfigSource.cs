/*
 * Parses INI text from a stream into sections of key/value pairs and looks values up by section
 * and key, ignoring case at both levels. Load must run before Reader can return anything, and
 * repeated loads add to or replace earlier sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MovieMaker.Common.Config
{
    public class INIConfigSource
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 读取 [section] 与 key=value 行，; 开头为注释
        /// </summary>
        public void Load(Stream stream)
        {
            // Stays null until the first header, so key lines before any [section] are dropped.
            Dictionary<string, string> keys = null;
            // Disposing the reader also closes the caller's stream.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    var index = line.IndexOf('=');
                    // The header test runs first, so a line such as "[a=b]" counts as a section,
                    // not a key.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // A repeated header starts a fresh dictionary that replaces the earlier
                        // section's keys.
                        sections[line.Substring(1, line.Length - 2).Trim()] = keys;
                    }
                    else if (keys != null && index > 0 && !line.StartsWith(";"))
                    {
                        // index > 0 skips lines without '=' or starting with '='; the split is at
                        // the first '=', so "a=b=c" stores key "a" with value "b=c", and a
                        // repeated key keeps the last value.
                        keys[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                    }
                }
            }
        }

        public string Reader(string section, string key)
        {
            // Returns null when either the section or the key is missing.
            return sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : null;
        }
    }
}
