/*
 * Cleans the Office fixtures and reads their docProps parts back as raw text. The theory checks,
 * for each format, that none of the values SetProperties wrote survives, that the page count
 * matches, and that the removed fields are reported. The fact checks regex-conditional cleaning of
 * custom properties.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using DaltaRo.Settings;
using Xunit;

namespace DaltaRo.Tests
{
    public class OfficeTests
    {
        /// <summary>
        /// These are exactly the values TestFiles.SetProperties writes, so finding any of them in
        /// docProps means a property survived.
        /// </summary>
        private static readonly string[] Values = { "Plan", "Jane Doe", "Bob Smith", "Budget", "money", "Finance", "Draft", "Acme", "Carol", "Secret Client", "Project Falcon" };

        private static string Properties(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            // Concatenates every entry under docProps/, so one substring check covers the core,
            // extended and custom property parts.
            return string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("docProps/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }

        [Theory]
        [InlineData("docx", 3)]
        [InlineData("xlsx", 1)]
        [InlineData("pptx", 2)]
        public void EachCleanerRemovesEveryProperty(string extension, int pages)
        {
            var folder = TestFiles.Folder();
            var path = extension == "docx" ? TestFiles.Docx(folder) : extension == "xlsx" ? TestFiles.Xlsx(folder) : TestFiles.Pptx(folder);

            var document = Host.Clean(path, Host.Settings());

            Assert.Equal(path + "_ano." + extension, document.Media[0].FileName);
            var properties = Properties(document.Media[0].FileName);
            Assert.DoesNotContain(Values, v => properties.Contains(v));
            Assert.Equal(pages, document.Media[0].PageCount);
            // The six expected names must all be among RemovedFields. Those may include more.
            Assert.Subset(document.Media[0].Metadata.RemovedFields.ToHashSet(), new[] { "Title", "Author", "LastSavedBy", "Company", "Manager", "Client" }.ToHashSet());
        }

        [Fact]
        public void RegexRuleDropsOnlyACustomPropertyWhoseWholeValueMatches()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Docx(folder);
            var settings = Host.Settings(condition: CleaningConditions.DoNotClean);
            settings.IsCleanCustomProperties = CleaningConditions.CleanConditionallyByRegex;
            // Only custom properties are regex-cleaned here. The asserts expect "Secret Client" to
            // go, "Project Falcon" to stay even though Falcon is listed, and the author "Jane Doe"
            // to stay because it is DoNotClean.
            settings.RemovalDictionary = Host.WordList(folder, "removal.txt", "Secret", "Client", "Falcon");

            var document = Host.Clean(path, settings);

            var properties = Properties(document.Media[0].FileName);
            Assert.DoesNotContain("Secret Client", properties);
            Assert.Contains("Project Falcon", properties);
            Assert.Contains("Jane Doe", properties);
        }
    }
}
