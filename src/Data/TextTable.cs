using System.Collections.Generic;
using System.IO;
using System.Linq;
using VS802_Update;

namespace Data
{
    /// <summary>
    /// A table kept as a text file under the program folder's Data folder: one row a line, its
    /// columns separated by tabs. A missing file is an empty table.
    /// </summary>
    internal static class TextTable
    {
        public static List<string[]> Read(string name)
        {
            string path = MainWindow.baseDirectory + "Data\\" + name;
            if (!File.Exists(path))
                return new List<string[]>();
            return File.ReadAllLines(path).Where(line => line.Length > 0).Select(line => line.Split('\t')).ToList();
        }

        /// <summary>
        /// Adds a row of the values with the next id in front.
        /// </summary>
        public static void AddRow(List<string[]> rows, params string[] values)
        {
            int id = rows.Count == 0 ? 1 : rows.Max(row => int.Parse(row[0])) + 1;
            rows.Add(new string[] { id.ToString() }.Concat(values).ToArray());
        }

        public static void Write(string name, IEnumerable<string[]> rows)
        {
            Directory.CreateDirectory(MainWindow.baseDirectory + "Data");
            File.WriteAllLines(MainWindow.baseDirectory + "Data\\" + name, rows.Select(row => string.Join("\t", row)));
        }
    }
}
