/*
 * Keeps settings in a text file of bracketed section lines and key=value lines, and reads the
 * whole file again on every call. Reading walks the lines in order while tracking the current
 * section, and returns what follows the first '=' on the first matching key line. Writing replaces
 * a matching key line in place, or inserts a new line into the section, or appends a new section
 * at the end, and then writes every line back.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ini
{
    /// <summary>
    /// Reads and writes a plain Windows INI file: "[Section]" lines and "key=value" lines.
    /// Section and key names match ignoring case; what is missing reads as "".
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            // A missing file starts as an empty list, so the first write creates a file holding
            // only the new header and key.
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();

            // Stays -1 until a header of the wanted section is seen; after that it points just
            // past that header or its last non-blank line, so a new key goes ahead of trailing
            // blank lines.
            int insertAt = -1;
            // Null until the first header, and SameName rejects null, so key lines above any
            // header never match.
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                string name = SectionOf(line);
                if (name != null)
                {
                    current = name;
                    if (SameName(current, section)) insertAt = i + 1;
                }
                else if (SameName(current, section))
                {
                    if (SameName(KeyOf(line), key))
                    {
                        // Only this line is rewritten, without its old indentation; every other
                        // line goes back out exactly as read.
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(path, lines);
                        return;
                    }
                    // For "[Settings]", "Alert=true", "HideAfter=15", "" this ends at 3, so a new
                    // key is inserted before the blank line.
                    if (line != "") insertAt = i + 1;
                }
            }

            // No header of the section was found, so the header is appended and the key goes right
            // after it.
            if (insertAt < 0)
            {
                lines.Add("[" + section + "]");
                insertAt = lines.Count;
            }
            lines.Insert(insertAt, key + "=" + value);
            File.WriteAllLines(path, lines);
        }

        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path)) return "";

            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                string name = SectionOf(line);
                if (name != null)
                    current = name;
                else if (SameName(current, section) && SameName(KeyOf(line), key))
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return "";
        }

        private static string SectionOf(string line)
        {
            // "[ Map ]" gives "Map", and "[]" gives an empty name rather than null.
            return line.StartsWith("[") && line.EndsWith("]") ? line.Substring(1, line.Length - 2).Trim() : null;
        }

        private static string KeyOf(string line)
        {
            int equal = line.IndexOf('=');
            return equal < 0 ? null : line.Substring(0, equal).Trim();
        }

        private static bool SameName(string a, string b)
        {
            // A null left side never matches, even when the other side is null too.
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
