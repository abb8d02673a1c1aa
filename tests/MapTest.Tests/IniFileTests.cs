/*
 * Tests IniFile against a Settings.ini in a fresh random temporary folder. xUnit builds a new
 * instance for each test, so each test starts without the file, and Dispose deletes the folder
 * afterwards. The tests cover reading back, empty reads, changes that leave other lines alone, and
 * case-insensitive matching.
 */
using System;
using System.IO;
using Ini;
using Xunit;

namespace MapTest.Tests
{
    public class IniFileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string path;

        public IniFileTests()
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "Settings.ini");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ValueWrittenIsReadBackByANewIniFileOnTheSamePath()
        {
            // Each call uses a new instance that shares only the path, so the value must come from
            // the file itself.
            new IniFile(path).IniWriteValue("Entrance", "usesettings", "true");
            new IniFile(path).IniWriteValue("Map", "Lat", "41.01");

            Assert.Equal("true", new IniFile(path).IniReadValue("Entrance", "usesettings"));
            Assert.Equal("41.01", new IniFile(path).IniReadValue("Map", "Lat"));
        }

        [Fact]
        public void MissingFileSectionOrKeyReadsEmpty()
        {
            Assert.Equal("", new IniFile(path).IniReadValue("Settings", "Language"));
            // A read on a missing file must not create it.
            Assert.False(File.Exists(path));

            new IniFile(path).IniWriteValue("Settings", "Language", "tr");
            // The section differs while the key matches, which still reads as empty.
            Assert.Equal("", new IniFile(path).IniReadValue("Zone", "Language"));
            Assert.Equal("", new IniFile(path).IniReadValue("Settings", "HideAfter"));
        }

        [Fact]
        public void RewritingOrAddingAKeyLeavesEveryOtherLineAsItWas()
        {
            File.WriteAllLines(path, new[] { "[Settings]", "Alert=true", "HideAfter=15", "", "[Zone]", "Radius=3" });
            IniFile ini = new IniFile(path);

            // HideAfter is replaced on its own line, and Language then lands after the last
            // non-blank Settings line, ahead of the blank separator.
            ini.IniWriteValue("Settings", "HideAfter", "30");
            ini.IniWriteValue("Settings", "Language", "en");

            Assert.Equal(new[] { "[Settings]", "Alert=true", "HideAfter=30", "Language=en", "", "[Zone]", "Radius=3" },
                File.ReadAllLines(path));
        }

        [Fact]
        public void SectionAndKeyNamesMatchIgnoringCase()
        {
            IniFile ini = new IniFile(path);
            ini.IniWriteValue("Names", "abc123", "Truck");
            // Both calls name the same section and key in different case, so the second replaces
            // the line and does not add one.
            ini.IniWriteValue("names", "ABC123", "Van");

            Assert.Equal("Van", ini.IniReadValue("NAMES", "Abc123"));
            // Only the header and the single key line remain.
            Assert.Equal(2, File.ReadAllLines(path).Length);
        }
    }
}
