// Stand-in for the ResxEdit library, which is not available here. It turns the Chinese texts the
// updater passes it into the current language, from Language\Lang.resx beside the program: each
// entry's value is the English text and its comment the Chinese one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace ResxEdit
{
    public static class Lang
    {
        /// <summary>
        /// 1 is Chinese, any other value English, as MainWindow.language_flag.
        /// </summary>
        public static int languageflag;
        private static Dictionary<string, string> english_by_chinese = new Dictionary<string, string>();

        public static void Init()
        {
            english_by_chinese = new Dictionary<string, string>();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language", "Lang.resx");
            foreach (XElement data in XDocument.Load(file).Root.Elements("data"))
            {
                english_by_chinese[(string)data.Element("comment")] = (string)data.Element("value");
            }
        }

        /// <summary>
        /// In Chinese the text comes back as it is; in English its translation, or the text itself
        /// when Lang.resx has none.
        /// </summary>
        public static string ReadResxBystrCommentOfCN(string chinese)
        {
            string english;
            if (languageflag != 1 && english_by_chinese.TryGetValue(chinese, out english))
                return english;
            return chinese;
        }
    }
}
