/*
 * Cleans the two-page report.pdf from TestFiles and reads the output back with iTextSharp. It
 * checks Info entries, the XMP packet, annotations, embedded files and the raw bytes. The cases
 * cover full cleaning, partial regex cleaning with an exclusion list, EXIF removal from a listed
 * image, and blanking of the mailto address depending on the switches.
 */
using System.IO;
using System.Linq;
using System.Text;
using DaltaRo.Settings;
using iTextSharp.text.pdf;
using MelbeTor.Structures;
using Xunit;

namespace DaltaRo.Tests
{
    public class PdfTests
    {
        /// <summary>
        /// Resolves an indirect reference if there is one. It returns null when the key is missing
        /// or its value is not a string.
        /// </summary>
        private static string Info(PdfReader reader, string key) => (PdfReader.GetPdfObject(reader.Trailer.GetAsDict(PdfName.Info).Get(new PdfName(key))) as PdfString)?.ToUnicodeString();

        [Fact]
        public void FullCleaningStripsPropertiesAnnotationsAndEmbeddedFiles()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Pdf(folder);

            var document = Host.Clean(path, Host.Settings());

            Assert.Equal(path + "_ano.pdf", document.Media[0].FileName);
            // Only the source and its _ano copy remain, so the run leaves no extra files in the
            // folder.
            Assert.Equal(new[] { "report.pdf", "report.pdf_ano.pdf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(2, document.Media[0].PageCount);
            Assert.True(document.Media[0].Metadata.IsDocumentChanged);
            // HashOut is the SHA-256 string of the output file.
            Assert.Equal(CECommon.Helpers.HashHelper.ComputeSha256String(document.Media[0].FileName), document.Media[0].Metadata.HashOut);
            // Latin1 maps each byte to one char, so ASCII text can be searched for through binary
            // content. Because the save keeps unreferenced objects, the address must be gone from
            // the strings themselves.
            var bytes = Encoding.Latin1.GetString(File.ReadAllBytes(document.Media[0].FileName));
            Assert.DoesNotContain(TestFiles.Address, bytes);
            var reader = new PdfReader(document.Media[0].FileName);
            // Only four keys remain. Title is replaced by the file name, and Producer is
            // ProducerAlt with the library's name appended on save, which is why the check uses
            // StartsWith.
            Assert.Equal(new[] { "/CreationDate", "/ModDate", "/Producer", "/Title" }, reader.Trailer.GetAsDict(PdfName.Info).Keys.Select(k => k.ToString()).OrderBy(k => k));
            Assert.Equal("report.pdf", Info(reader, "Title"));
            Assert.StartsWith("Cleaner", Info(reader, "Producer"));
            var xmp = Encoding.UTF8.GetString(reader.Metadata);
            Assert.DoesNotContain("Secret Client", xmp);
            // The XMP title is rewritten to the file name too, and the custom acme:Client property
            // is gone.
            Assert.Contains("report.pdf</rdf:li>", xmp);
            // The Annots array may be missing or empty; either way it has no first entry.
            Assert.Null(reader.GetPageN(1).GetAsArray(PdfName.Annots)?.ArrayList.FirstOrDefault());
            Assert.Null(reader.Catalog.GetAsDict(PdfName.Names)?.Get(PdfName.Embeddedfiles));
        }

        [Fact]
        public void PartialCleaningRemovesOnlyMatchingPartsAndKeepsExcludedWords()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Pdf(folder);
            var settings = Host.Settings(MetadataCleaningTypes.PartialCleaning, CleaningConditions.DoNotClean, false);
            settings.IsCleanAuthor = CleaningConditions.CleanConditionallyByRegex;
            settings.IsCleanSubject = CleaningConditions.CleanConditionallyByRegex;
            settings.IsCleanTitle = CleaningConditions.CleanConditionallyByRegex;
            // Worked case: Author "Jane Doe" becomes "Doe" and Subject "Jane Doe plans" becomes
            // "Doe plans". The expected values show that "jane" removes "Jane" despite the case
            // difference, while the exclusion ^Doe$ keeps the word Doe. Title has no match and
            // stays; Keywords is DoNotClean.
            settings.RemovalDictionary = Host.WordList(folder, "removal.txt", "jane", "doe");
            settings.ExclusionsDictionary = Host.WordList(folder, "exclusions.txt", "^Doe$");

            var document = Host.Clean(path, settings);

            var reader = new PdfReader(document.Media[0].FileName);
            Assert.Equal("Doe", Info(reader, "Author"));
            Assert.Equal("Doe plans", Info(reader, "Subject"));
            Assert.Equal("budget", Info(reader, "Keywords"));
            Assert.Equal("Quarterly report", Info(reader, "Title"));
            Assert.DoesNotContain("Jane", Encoding.UTF8.GetString(reader.Metadata));
            // Author and Subject had text removed, so both are reported.
            Assert.Contains("Author", document.Media[0].Metadata.RemovedFields);
            Assert.Contains("Subject", document.Media[0].Metadata.RemovedFields);
        }

        [Fact]
        public void ListedImageIsReplacedWithoutItsExif()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Pdf(folder);
            // Only the EXIF switch is on; all fields keep the default CleanAlways.
            var settings = Host.Settings(switches: false);
            settings.IsCleanExifOnImages = true;
            var document = Host.Document(path);
            // Page 1, index 1 is the JPEG on page 1 of report.pdf. Its EXIF Artist "Alice Author"
            // is first confirmed in the source bytes.
            document.Media[0].Metadata.Images.Add(new PdfImageMetadata { PageNumber = 1, ImageIndex = 1 });
            Assert.Contains("Alice Author", Encoding.Latin1.GetString(File.ReadAllBytes(path)));

            Host.Run(settings, false, document);

            Assert.True(document.Media[0].Metadata.Images.Single().IsReplaced);
            Assert.True(document.Media[0].Metadata.IsDocumentChanged);
            Assert.DoesNotContain("Alice Author", Encoding.Latin1.GetString(File.ReadAllBytes(document.Media[0].FileName)));
        }

        [Fact]
        public void MailtoAddressIsBlankedOnlyWhenLinksOrAnnotationsAreCleaned()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Pdf(folder);
            // No fields are cleaned and only IsDisableHyperlinks is on. The asserts expect the
            // address to vanish while the note's "Call " text stays, so the note's text is edited
            // rather than the note removed.
            var settings = Host.Settings(condition: CleaningConditions.DoNotClean, switches: false);
            settings.IsDisableHyperlinks = true;

            var cleaned = Host.Clean(path, settings);
            var cleanedBytes = Encoding.Latin1.GetString(File.ReadAllBytes(cleaned.Media[0].FileName));
            // Second run with only embedded-file removal on. Here the mailto URI must survive, so
            // this switch alone leaves links as they are.
            settings.IsDisableHyperlinks = false;
            settings.IsRemoveEmbeddedFiles = true;
            var kept = Host.Clean(path, settings);

            Assert.DoesNotContain(TestFiles.Address, cleanedBytes);
            Assert.Contains("Call ", cleanedBytes);
            Assert.Contains("mailto:" + TestFiles.Address, Encoding.Latin1.GetString(File.ReadAllBytes(kept.Media[0].FileName)));
        }
    }
}
