using System;
using System.Collections.Generic;
using System.IO;

namespace Piattaforma
{
    /// <summary>
    /// Reads and writes keys of an INI file, "[section]" headers and "key=value" lines. Section
    /// and key names match without regard to case.
    /// </summary>
    public static class INI
    {
        // Index of the section header, or -1, and the line of the key within it, or -1; end is
        // the line after the section's last key.
        private static void trova(List<string> lines, string section, string key, out int header, out int line, out int end)
        {
            header = line = end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string s = lines[i].Trim();
                if (s.StartsWith("["))
                {
                    if (header >= 0) break;
                    if (string.Equals(s.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase)) { header = end = i; }
                }
                else if (header >= 0 && s.Contains("="))
                {
                    end = i;
                    if (line < 0 && string.Equals(s.Substring(0, s.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase)) { line = i; }
                }
            }
            end++;
        }

        public static string LeggiParagrafo(string section, string key, string def, string filename)
        {
            if (!File.Exists(filename)) return def;
            List<string> lines = new List<string>(File.ReadAllLines(filename));
            int header, line, end;
            trova(lines, section, key, out header, out line, out end);
            return line < 0 ? def : lines[line].Substring(lines[line].IndexOf('=') + 1).Trim();
        }

        public static void ScriviParagrafo(string section, string key, string value, string filename)
        {
            List<string> lines = File.Exists(filename) ? new List<string>(File.ReadAllLines(filename)) : new List<string>();
            int header, line, end;
            trova(lines, section, key, out header, out line, out end);
            if (line >= 0)
            {
                lines[line] = key + "=" + value;
            }
            else if (header >= 0)
            {
                lines.Insert(end, key + "=" + value);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(filename, lines);
        }
    }
}
