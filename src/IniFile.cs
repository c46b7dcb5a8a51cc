/*
 * Reads and writes single values in an INI-format text file, with no state between calls beyond
 * the file path. Each call re-reads the whole file. Read and Write first locate the section
 * header, then scan only that section's lines for the key. Write replaces the key's line, or
 * inserts a new one, adding the section at the end of the file if it is missing, and then rewrites
 * the file in full.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CC.other_Class
{
    /// <summary>
    /// An INI file in the format Windows uses: "[section]" lines, each followed by its
    /// "key=value" lines. Sections and keys match without regard to case.
    /// </summary>
    public class IniFile
    {
        private string path;

        public IniFile(string name, string folder)
        {
            // Off Windows a backslash is no separator: C:\ComboKey becomes the relative C:/ComboKey.
            folder = folder.Replace('\\', Path.DirectorySeparatorChar);
            // Creates the folder and any missing parents up front; the file itself first appears
            // on the first Write.
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, name);
        }

        public string Read(string key, string section)
        {
            List<string> lines = ReadLines();
            int index = FindKey(lines, FindSection(lines, section), key);
            if (index < 0)
            {
                return "";
            }
            string line = lines[index];
            // Everything after the first '=' is the value, so "a=b=c" reads as "b=c".
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = ReadLines();
            int start = FindSection(lines, section);
            int index = FindKey(lines, start, key);
            if (index >= 0)
            {
                // The line is rebuilt from the key as passed, so the file's original casing and
                // spacing are lost.
                lines[index] = key + "=" + value;
            }
            else
            {
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                // After the section's last key, before the blank lines that end it.
                int end = start + 1;
                while (end < lines.Count && !IsSection(lines[end]))
                {
                    end++;
                }
                // Example: "[s]","a=1","","[t]" with start 0 makes end stop at 3, then step back
                // to 2, so the key goes before the blank line.
                while (end > start + 1 && lines[end - 1].Trim() == "")
                {
                    end--;
                }
                lines.Insert(end, key + "=" + value);
            }
            File.WriteAllLines(path, lines.ToArray());
        }

        private List<string> ReadLines()
        {
            // A missing file acts as empty: Read returns "" and Write starts a new file.
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        private static bool IsSection(string line)
        {
            string text = line.Trim();
            return text.StartsWith("[") && text.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                // Names are trimmed inside the brackets, so "[ Main ]" matches "main"; the first
                // match wins.
                if (IsSection(text) && string.Equals(text.Substring(1, text.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        // The key's line in the section that starts at line start, or -1.
        private static int FindKey(List<string> lines, int start, string key)
        {
            // A start of -1 (section missing) ends the loop at once.
            for (int i = start + 1; start >= 0 && i < lines.Count && !IsSection(lines[i]); i++)
            {
                int equals = lines[i].IndexOf('=');
                // Lines with no '=' or a leading '=' are skipped.
                if (equals > 0 && string.Equals(lines[i].Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
