// Stand-in for the IniFileDeal library, which is not available here: reads and writes the
// [section] key=value lines of one ini file.
using System.Collections.Generic;
using System.IO;

namespace IniFileDeal
{
    public class IniFile
    {
        public enum Mode
        {
            read,
            writeAndClear,
        }

        private readonly string path;
        private readonly List<string> lines = new List<string>();

        /// <summary>
        /// read loads the file; writeAndClear empties it, so only what is written afterwards stays.
        /// </summary>
        public IniFile(string path, Mode mode)
        {
            this.path = path;
            if (mode == Mode.read)
                lines.AddRange(File.ReadAllLines(path));
            else
                File.WriteAllText(path, "");
        }

        /// <summary>
        /// A missing key or a value that is not true or false reads as false.
        /// </summary>
        public bool IniReadBoolValue(string section, string key)
        {
            bool value;
            bool.TryParse(IniReadValue(section, key), out value);
            return value;
        }

        private string IniReadValue(string section, string key)
        {
            int index = FindKey(section, key);
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void IniWriteValue(string section, string key, object value)
        {
            string line = key + "=" + value;
            int index = FindKey(section, key);
            if (index >= 0)
            {
                lines[index] = line;
            }
            else
            {
                int header = lines.IndexOf("[" + section + "]");
                if (header < 0)
                {
                    lines.Add("[" + section + "]");
                    header = lines.Count - 1;
                }
                lines.Insert(header + 1, line);
            }
            File.WriteAllLines(path, lines);
        }

        private int FindKey(string section, string key)
        {
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (current == section && line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return i;
            }
            return -1;
        }
    }
}
