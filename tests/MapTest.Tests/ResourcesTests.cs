/*
 * Checks the resource files against the generated designer class. Each string property named in
 * Resources.Designer.cs must have a non-blank value in both Resources.resx and Resources.tr.resx.
 * The file named by the first ';'-separated part of the neutral alert text must exist in the same
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MapTest.Tests
{
    public class ResourcesTests
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so the folder is found
        /// two levels up in the source tree rather than from the build output.
        /// </summary>
        private static string Properties([CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", "Properties");
        }

        [Fact]
        public void EveryMemberOfTheDesignerHasATextInEnglishAndTurkishAndTheAlertFileExists()
        {
            string designer = File.ReadAllText(Path.Combine(Properties(), "Resources.Designer.cs"));
            string[] names = Regex.Matches(designer, @"internal static string (\w+)").Select(m => m.Groups[1].Value).ToArray();
            Assert.NotEmpty(names);

            var texts = new Dictionary<string, Dictionary<string, string>>();
            foreach (string resx in new[] { "Resources.resx", "Resources.tr.resx" })
            {
                texts[resx] = XDocument.Load(Path.Combine(Properties(), resx)).Root.Elements("data")
                    .ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"));
                foreach (string name in names)
                    Assert.False(string.IsNullOrWhiteSpace(texts[resx].GetValueOrDefault(name)), resx + " lacks " + name);
            }

            // Only the text before the first ';' is treated as a file name.
            string file = texts["Resources.resx"]["alert"].Split(';')[0];
            Assert.True(File.Exists(Path.Combine(Properties(), file)), file);
        }
    }
}
