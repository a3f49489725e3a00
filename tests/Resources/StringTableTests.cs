using System;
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
