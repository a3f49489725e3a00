using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using Xunit;

namespace Obnevio.Tests.Resources
{
    // StringTable reads the embedded string tables by base name; a missing table throws on every lookup.
    public class StringTableTests
    {
        [Theory]
        [InlineData("LFMOBILE_8", "Obnevio Mobile")]   // translated table (the login's application name)
        [InlineData("_DIRECTION", "ltr")]              // a leading "_" goes to the no-translate table
        public void GetString_ReturnsTheTextOfTheKey(string key, string text)
        {
            Assert.Equal(text, StringTable.GetString(key));
        }

        [Fact]
        public void GetString_WithLanguage_ReadsTheEnglishTable()
        {
            // Listings report entry types in English; LocalizeType compares against this text.
            Assert.Equal("Electronic Document", StringTable.GetString("ELECTRONIC_DOCUMENT", "en"));
        }

        [Fact]
        public void GetErrorString_ReadsTheErrorTable()
        {
            string text = StringTable.GetErrorString("SHOWMAP_NOT_VALID");
            Assert.NotEqual("SHOWMAP_NOT_VALID", text);
            Assert.Contains("repo1", string.Format(text, "repo1"));
        }

        [Fact]
        public void GetLanguageString_ReadsTheLanguageTable()
        {
            Assert.Equal("japanese", StringTable.GetLanguageString("JAPANESE"));
        }

        [Fact]
        public void EveryKeyTheCodeNames_HasItsEntry()
        {
            // The script strings page's list: a "_" key is read from the no-translate table, the others
            // from the translated one (a missing entry there is a null in the page's English texts).
            var required = (string[])typeof(JavaScriptString).GetField("RequiredStrings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ResourceSet translated = StringTable.GetEnglishResource(), noTranslate = StringTable.GetEnglishResourceNoTranslate();
            Func<string, bool> lacks = key => (key.StartsWith("_") ? noTranslate : translated).GetString(key) == null;
            var missing = required.Where(lacks).ToList();

            // The generated classes' properties give null for a key their table lacks.
            foreach (Type type in typeof(StringTable).Assembly.GetTypes().Where(t => t.GetProperty("ResourceManager", BindingFlags.NonPublic | BindingFlags.Static) != null))
            {
                missing.AddRange(type.GetProperties(BindingFlags.NonPublic | BindingFlags.Static)
                    .Where(p => p.PropertyType == typeof(string) && p.GetValue(null) == null).Select(p => type.Name + "." + p.Name));
            }

            // Each literal key the parts give StringTable (its error table answers an unknown key with the key).
            var call = new Regex(@"(StringTable\.|[^.\w])Get(Error)?String\(([^()""]*\? )?""(\w+)""( : ""(\w+)"")?\s*[,)]");
            var literal = (from text in SourceTexts()
                           from Match m in call.Matches(text)
                           from Group key in new[] { m.Groups[4], m.Groups[6] }
                           where key.Success
                           select new { Key = key.Value, Error = m.Groups[2].Success }).Distinct().ToList();
            Assert.Contains(literal, c => c.Key == "PUBLIC");
            missing.AddRange(literal.Where(c => c.Error ? StringTable.GetErrorString(c.Key) == c.Key : lacks(c.Key)).Select(c => c.Key));
            Assert.Empty(missing);
        }

        [Fact]
        public void TheTextsTheCodeFormats_CarryTheirPlaceholders()
        {
            // The script strings page's formatter texts are filled by the client with at least {0}.
            var required = (string[])typeof(JavaScriptString).GetField("RequiredStrings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var wrong = required.Where(key => key.Contains("_FORMATTER") && !StringTable.GetString(key).Contains("{0}")).ToList();

            // Each string.Format of a literal key's text: the text holds {0} to {n-1} for its n arguments, and no more.
            var format = new Regex(@"[Ff]ormat\((?:[\w.]*StringTable\.)?Get(Error)?String\(""(\w+)""\)");
            var keys = new List<string>();
            foreach (string text in SourceTexts())
            {
                foreach (Match m in format.Matches(text))
                {
                    int depth = 0, arguments = 0;
                    for (int i = m.Index + m.Length; depth >= 0; i++)
                    {
                        depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
                        arguments += text[i] == ',' && depth == 0 ? 1 : 0;
                    }
                    keys.Add(m.Groups[2].Value);
                    string formatted = m.Groups[1].Success ? StringTable.GetErrorString(m.Groups[2].Value) : StringTable.GetString(m.Groups[2].Value);
                    if (!Enumerable.Range(0, arguments).All(n => formatted.Contains("{" + n)) || formatted.Contains("{" + arguments))
                    {
                        wrong.Add(m.Groups[2].Value);
                    }
                }
            }
            Assert.Contains("SERVER_INFORMATION_RETRIEVAL_ERROR", keys);
            Assert.Empty(wrong);
        }

        // The text of each .cs file of the parts (the project folders beside the solution, other
        // than the stand-ins and the tests).
        private static string[] SourceTexts()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "WebAccessMobile.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            return (from dir in Directory.GetDirectories(root)
                    where Directory.GetFiles(dir, "*.csproj").Length > 0
                        && Path.GetFileName(dir) != "stubs" && Path.GetFileName(dir) != "tests"
                    from file in Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories)
                    select File.ReadAllText(file)).ToArray();
        }

        [Fact]
        public void UnknownKeys_ComeBackUnchanged()
        {
            Assert.Equal("NO_SUCH_KEY", StringTable.GetString("NO_SUCH_KEY"));
            Assert.Equal("_NO_SUCH_KEY", StringTable.GetString("_NO_SUCH_KEY"));
            Assert.Equal("NO_SUCH_KEY", StringTable.GetErrorString("NO_SUCH_KEY"));
            // The language lookup gives back the name as passed, not the transformed key.
            Assert.Equal("Old Norse (Runic)", StringTable.GetLanguageString("Old Norse (Runic)"));
        }
    }
}
