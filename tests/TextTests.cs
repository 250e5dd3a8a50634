/*
 * Checks both language paths by scanning the updater's sources. Keys passed to
 * ResourceCulture.GetString must resolve in both zh-CN and en-US. Chinese texts passed to
 * ReadResxBystrCommentOfCN, assigned to a compare_str name ending in a digit, or returned by
 * Dev.GetDev_TypeStr must have an English entry in Lang.resx. A third test captures Console.Out to
 * read the result lines that PC-driven mode prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VS802_Update.Cls;
using Xunit;

namespace VS802_Update.Tests
{
    /// <summary>
    /// The texts the window shows in both languages, and what PC-driven mode prints.
    /// </summary>
    public class TextTests
    {
        public TextTests()
        {
            Env.Init();
        }

        /// <summary>
        /// Every group 1 of the pattern over the updater's sources.
        /// </summary>
        private static List<string> FromSources(string pattern)
        {
            string dir = Env.Base;
            // Climbs from the output folder to the first ancestor that holds
            // src/MainWindow.xaml.cs, and takes that as the source root.
            while (!File.Exists(Path.Combine(dir, "src", "MainWindow.xaml.cs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            // Distinct applies within one pattern only. A text used in several places counts once
            // there, but could still repeat across a concatenation of several calls.
            return Directory.GetFiles(Path.Combine(dir, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), pattern).Cast<Match>())
                .Select(match => match.Groups[1].Value).Distinct().ToList();
        }

        [Fact]
        public void Every_text_the_code_asks_for_is_in_english_and_chinese()
        {
            // Requiring more than 80 keys means a pattern that stops matching cannot pass with an
            // empty list.
            List<string> keys = FromSources("ResourceCulture\\.GetString\\(\"([^\"]+)\"\\)");
            Assert.True(keys.Count > 80);
            // The culture setting is global, so the Chinese values are collected first and the
            // English ones are read after the switch.
            ResourceCulture.SetCurrentCulture("zh-CN");
            Dictionary<string, string> chinese = keys.ToDictionary(key => key, ResourceCulture.GetString);
            ResourceCulture.SetCurrentCulture("en-US");
            Assert.Empty(keys.Where(key => string.IsNullOrEmpty(ResourceCulture.GetString(key)) || string.IsNullOrEmpty(chinese[key])));
            Assert.Equal("Search", ResourceCulture.GetString("search_button"));
            Assert.Equal("搜索", chinese["search_button"]);
        }

        [Fact]
        public void Every_chinese_text_shown_has_an_english_one()
        {
            List<string> texts = FromSources("ReadResxBystrCommentOfCN\\(\"([^\"]+)\"\\)")
                .Concat(FromSources("compare_str\\d = \"([^\"]+)\""))
                .Concat(Enum.GetValues(typeof(Dev.DEV_TYPE)).Cast<Dev.DEV_TYPE>().Select(type => Dev.GetDev_TypeStr(type))).ToList();
            // Expects one text per DEV_TYPE plus three literals found in the sources, so a new
            // Chinese literal changes this count.
            Assert.Equal(Enum.GetValues(typeof(Dev.DEV_TYPE)).Length + 3, texts.Count);
            ResxEdit.Lang.Init();
            ResxEdit.Lang.languageflag = 0;
            // With languageflag 0, a text that has no entry comes back unchanged, so any character
            // above 127 marks a missing translation.
            Assert.Empty(texts.Where(text => ResxEdit.Lang.ReadResxBystrCommentOfCN(text).Any(c => c > 127)));
            ResxEdit.Lang.languageflag = 1;
            // With languageflag 1, every text is returned exactly as given.
            Assert.All(texts, text => Assert.Equal(text, ResxEdit.Lang.ReadResxBystrCommentOfCN(text)));
        }

        [Fact]
        public void PC_mode_prints_a_result_line_per_device()
        {
            DEVICE_INFO done = new DEVICE_INFO { dest_addr = Env.Hex("610102030405"), result = true };
            DEVICE_INFO failed = new DEVICE_INFO { dest_addr = Env.Hex("320102000001"), result = false };
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is swapped for a StringWriter and restored in finally, so later output
            // goes to the console again even if the call throws.
            Console.SetOut(output);
            try
            {
                Common.PrintVS802UpdateResult(new List<DEVICE_INFO> { done, failed });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Each device gives UpdateResult:type,number,1 or 0. Splitting on newline and trimming
            // drops any carriage return, and other printed lines are ignored.
            Assert.Equal(new[] { "UpdateResult:61,0102030405,1", "UpdateResult:32,0102000001,0" },
                output.ToString().Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("UpdateResult:")));
        }
    }
}
