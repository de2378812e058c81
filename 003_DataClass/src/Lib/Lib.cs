/*
 * Gives static, typed access to one INI file. Each getter reads all lines again and scans them for
 * the section and the key. SetString rewrites the whole file with one key line replaced or
 * inserted. ReadLines and SetString share one lock, so a write's read-modify-write cannot
 * interleave with another write or read inside this process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Lib
{
    /// <summary>
    /// Reads and writes Setup.ini ([Section] and key=value lines) in the program's base directory.
    /// The file is read again at each call; a missing file, section or key, or a value that does
    /// not parse, gives the default.
    /// </summary>
    class Lib
    {
        private static readonly object locker = new object();

        private static string IniFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.ini");

        private static string[] ReadLines()
        {
            // A missing file gives an empty array, so every getter returns its default and
            // SetString starts a new file.
            lock (locker) return File.Exists(IniFile) ? File.ReadAllLines(IniFile, Encoding.UTF8) : new string[0];
        }

        /// <summary>
        /// Brackets are stripped, the name is trimmed and case is ignored, so "[ Main ]" matches
        /// "main".
        /// </summary>
        private static bool IsSection(string line, string section) =>
            line.StartsWith("[") && line.EndsWith("]") && string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);

        private static bool IsKey(string line, string key)
        {
            int equal = line.IndexOf('=');
            // The key is the text before the first '=', and equal > 0 rejects a line that starts
            // with '='; for "a=b=c" the key is "a" and GetString returns "b=c".
            return equal > 0 && string.Equals(line.Substring(0, equal).Trim(), key, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetString(string section, string key, string value)
        {
            bool inside = false;
            foreach (string raw in ReadLines())
            {
                string line = raw.Trim();
                // Every header line decides again whether later keys belong to the section, so
                // keys under a repeated header of the same name are still found.
                if (line.StartsWith("[")) inside = IsSection(line, section);
                else if (inside && IsKey(line, key)) return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return value;
        }

        /// <summary>
        /// GetString passes null as its default, so a missing key fails TryParse and returns value;
        /// " 42 " is trimmed to "42", while "4.2" gives the default.
        /// </summary>
        public static int GetInteger(string section, string key, int value) =>
            int.TryParse(GetString(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : value;

        /// <summary>
        /// The invariant culture makes "0.5" parse the same on any system locale.
        /// </summary>
        public static float GetFloat(string section, string key, float value) =>
            float.TryParse(GetString(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : value;

        /// <summary>
        /// Writes one key, keeping every other line of the file.
        /// </summary>
        public static void SetString(string section, string key, string value)
        {
            // The monitor is re-entrant, so ReadLines taking the same lock inside this block does
            // not deadlock.
            lock (locker)
            {
                List<string> lines = new List<string>(ReadLines());
                // at tracks where the new line goes: after the header, then after the section's
                // last non-blank line. For ["[A]","x=1","","[B]"] and key y, at ends at 2, giving
                // ["[A]","x=1","y=2","","[B]"].
                int at = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i].Trim();
                    if (at < 0 && IsSection(line, section)) at = i + 1;
                    else if (at >= 0 && line.StartsWith("[")) break;
                    else if (at >= 0 && IsKey(line, key)) { lines.RemoveAt(i); at = i; break; }
                    else if (at >= 0 && line.Length > 0) at = i + 1;
                }
                // Without the section, a header and the key are appended at the end of the file.
                if (at < 0) { lines.Add($"[{section}]"); at = lines.Count; }
                lines.Insert(at, $"{key}={value}");
                File.WriteAllLines(IniFile, lines, new UTF8Encoding(false));
            }
        }
    }
}
