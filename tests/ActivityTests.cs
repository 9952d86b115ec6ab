/*
 * Runs the cleaning activity on temporary files through Host and checks the results on the process
 * and its documents. The cases are: an unsupported extension is recorded as an error when error
 * documents are ignored and is thrown otherwise; an anonymised export is skipped; and the page
 * licence count depends on the page-level switches.
 */
using System;
using System.IO;
using CECommon.Structures;
using Xunit;

namespace DaltaRo.Tests
{
    public class ActivityTests
    {
        [Fact]
        public void UnsupportedExtensionMarksTheDocumentOnlyWhenErrorsAreIgnored()
        {
            var folder = TestFiles.Folder();
            var text = Path.Combine(folder, "note.txt");
            File.WriteAllText(text, "note");
            var csv = Path.Combine(folder, "data.csv");
            File.WriteAllText(csv, "a,b");

            // ignoreErrors is true, so the .txt failure is written onto document 1 and the run
            // still reaches the csv document.
            var process = Host.Run(Host.Settings(), true, Host.Document(text, 1), Host.Document(csv, 2));

            Assert.Equal(DocumentState.DocumentStates.Error, process.Documents[0].DocumentState.State);
            Assert.Equal("Unsupported file type: .txt", process.Documents[0].DocumentState.Note);
            Assert.Equal(DocumentState.DocumentStates.Ok, process.Documents[1].DocumentState.State);
            // With ignoreErrors false, the same .txt failure comes out of Execute as an
            // AggregateException instead of being recorded on the document.
            Assert.Throws<AggregateException>(() => Host.Run(Host.Settings(), false, Host.Document(text, 1), Host.Document(csv, 2)));
        }

        [Fact]
        public void AnonymisedExportIsLeftUntouched()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Docx(folder);
            var document = Host.Document(path);
            // With the AnonymiseDocument export type, the asserts expect no work at all: the file
            // name is unchanged, there is no HashOut, no _ano copy and no licence.
            document.Media[0].RecognitionExportType = RecognitionExportTypes.AnonymiseDocument;

            var process = Host.Run(Host.Settings(), false, document);

            Assert.Equal(path, document.Media[0].FileName);
            Assert.Null(document.Media[0].Metadata.HashOut);
            Assert.False(File.Exists(path + "_ano.docx"));
            Assert.Equal(0, process.LicenseCount);
        }

        [Fact]
        public void PageLicenceCountFollowsThePageLevelOptions()
        {
            var folder = TestFiles.Folder();
            var path = TestFiles.Docx(folder);

            var withPageOptions = Host.Run(Host.Settings(switches: true), false, Host.Document(path));
            var withoutPageOptions = Host.Run(Host.Settings(switches: false), false, Host.Document(path));

            // The docx claims 3 pages (see TestFiles.Docx). With the page switches on, all 3 count
            // as page licences; with them off only 1 does, and LicenseCount is 1 both times.
            Assert.Equal((1, 3, 3), (withPageOptions.LicenseCount, withPageOptions.PageCount, withPageOptions.PageLicenseCount));
            Assert.Equal((1, 3, 1), (withoutPageOptions.LicenseCount, withoutPageOptions.PageCount, withoutPageOptions.PageLicenseCount));
        }
    }
}
