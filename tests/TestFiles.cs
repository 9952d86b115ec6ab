/*
 * Builds the fixture documents, each in a new temporary folder. These are a small JPEG with or
 * without EXIF via Magick.NET, and a two-page PDF via iTextSharp carrying Info, XMP, annotations,
 * an image and an embedded file. The docx, xlsx and pptx packages come from NPOI and share one set
 * of core, extended and custom properties. The tests search for the strings written here (Address,
 * "Alice Author", "Secret Client" and OfficeTests.Values), so changing one means changing those
 * asserts.
 */
using System;
using System.IO;
using System.Text;
using ImageMagick;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using NPOI.OpenXml4Net.OPC;

namespace DaltaRo.Tests
{
    /// <summary>
    /// Makes the documents the tests clean.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// The address goes into the PDF twice: once in the mailto action and once in the text
        /// note.
        /// </summary>
        public const string Address = "jane.doe@example.com";

        /// <summary>
        /// Each call creates a new, uniquely named temporary subdirectory, so tests do not see each
        /// other's files.
        /// </summary>
        public static string Folder() => Directory.CreateTempSubdirectory("cleaner").FullName;

        public static byte[] Jpeg(bool withExif)
        {
            using var image = new MagickImage(MagickColors.Red, 40, 30);
            if (withExif)
            {
                // "Alice Author" as Artist is the string PdfTests looks for in raw bytes to tell
                // whether an image's EXIF survived.
                var exif = new ExifProfile();
                exif.SetValue(ExifTag.Make, "Canon");
                exif.SetValue(ExifTag.Artist, "Alice Author");
                image.SetProfile(exif);
            }
            return image.ToByteArray(MagickFormat.Jpeg);
        }

        /// <summary>
        /// Two pages; Info with Title, Author, Subject, Keywords, Company and a custom key; an XMP packet with a
        /// title and a custom property; on page 1 a JPEG with EXIF, a mailto link whose action is an object of its own, a text note naming the address and a file attachment; and
        /// an embedded file.
        /// </summary>
        public static string Pdf(string folder)
        {
            var path = Path.Combine(folder, "report.pdf");
            using (var output = File.Create(path))
            {
                var document = new iTextSharp.text.Document();
                var writer = PdfWriter.GetInstance(document, output);
                // The XMP packet is set before Open so the writer includes it. Its title mentions
                // Jane, which the partial test expects removed, and acme:Client holds "Secret
                // Client", which the full test expects gone.
                writer.XmpMetadata = Encoding.UTF8.GetBytes(
                    "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                    "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmlns:acme=\"http://acme.example/ns/\">" +
                    "<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">Quarterly report for Jane</rdf:li></rdf:Alt></dc:title><xmp:CreateDate>2024-01-02T03:04:05Z</xmp:CreateDate><acme:Client>Secret Client</acme:Client>" +
                    "</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>");
                // These calls come before Open so that they land in the Info dictionary.
                document.AddTitle("Quarterly report");
                document.AddAuthor("Jane Doe");
                document.AddSubject("Jane Doe plans");
                document.AddKeywords("budget");
                document.Open();
                // After Open, extra keys go straight into writer.Info. Company and Reviewer must
                // both be gone after full cleaning.
                writer.Info.Put(new PdfName("Company"), new PdfString("Acme"));
                writer.Info.Put(new PdfName("Reviewer"), new PdfString("Bob"));
                document.Add(new Paragraph("Page one"));
                // The first image of page 1, which tests list as PageNumber 1 and ImageIndex 1.
                document.Add(Image.GetInstance(Jpeg(true)));
                // The link is created with an empty action, and then /A is replaced by a reference
                // to a separately added mailto action. The action is therefore an object of its
                // own.
                var link = PdfAnnotation.CreateLink(writer, new Rectangle(50, 700, 200, 720), PdfName.I, new PdfAction());
                link.Put(PdfName.A, writer.AddToBody(new PdfAction("mailto:" + Address)).IndirectReference);
                writer.AddAnnotation(link);
                // The note's text is "Call " plus the address; the prefix is meant to survive when
                // only the address is blanked.
                writer.AddAnnotation(PdfAnnotation.CreateText(writer, new Rectangle(50, 600, 80, 630), "Note", "Call " + Address, false, "Comment"));
                writer.AddAnnotation(PdfAnnotation.CreateFileAttachment(writer, new Rectangle(50, 500, 80, 530), "Attachment", Encoding.ASCII.GetBytes("attached"), "attached.txt", "attached.txt"));
                // Adds an entry under the catalog's Names/EmbeddedFiles, which full cleaning must
                // remove.
                writer.AddFileAttachment("Embedded", Encoding.ASCII.GetBytes("embedded"), "embedded.txt", "embedded.txt");
                // The second page holds only text and brings the page count to 2.
                document.NewPage();
                document.Add(new Paragraph("Page two"));
                document.Close();
            }
            return path;
        }

        /// <summary>
        /// Writes the same eleven values into any NPOI properties object. Docx, xlsx and pptx
        /// therefore all carry identical properties.
        /// </summary>
        private static void SetProperties(NPOI.POIXMLProperties properties)
        {
            var core = properties.CoreProperties;
            core.Title = "Plan";
            core.Creator = "Jane Doe";
            core.LastModifiedByUser = "Bob Smith";
            core.Subject = "Budget";
            core.Keywords = "money";
            core.Category = "Finance";
            core.Description = "Draft";
            properties.ExtendedProperties.GetUnderlyingProperties().Company = "Acme";
            properties.ExtendedProperties.GetUnderlyingProperties().Manager = "Carol";
            properties.CustomProperties.AddProperty("Client", "Secret Client");
            properties.CustomProperties.AddProperty("Project", "Project Falcon");
        }

        public static string Docx(string folder)
        {
            var path = Path.Combine(folder, "letter.docx");
            using var document = new XWPFDocument();
            document.CreateParagraph().CreateRun().SetText("Hello");
            SetProperties(document.GetProperties());
            // Pages is set to 3 together with PagesSpecified, and the tests expect 3 pages for the
            // docx.
            document.GetProperties().ExtendedProperties.GetUnderlyingProperties().Pages = 3;
            document.GetProperties().ExtendedProperties.GetUnderlyingProperties().PagesSpecified = true;
            using var output = File.Create(path);
            document.Write(output);
            return path;
        }

        public static string Xlsx(string folder)
        {
            var path = Path.Combine(folder, "sheet.xlsx");
            using var workbook = new XSSFWorkbook();
            // No page count is written for the sheet; OfficeTests expects 1 for xlsx.
            workbook.CreateSheet("Data").CreateRow(0).CreateCell(0).SetCellValue("x");
            SetProperties(workbook.GetProperties());
            using var output = File.Create(path);
            workbook.Write(output);
            return path;
        }

        /// <summary>
        /// A presentation package with its main part and the property parts.
        /// </summary>
        public static string Pptx(string folder)
        {
            // The package is built part by part: a minimal presentation.xml as the main part,
            // linked as the core document, then the property parts.
            var path = Path.Combine(folder, "slides.pptx");
            using var output = File.Create(path);
            var package = OPCPackage.Create(output);
            var main = PackagingUriHelper.CreatePartName("/ppt/presentation.xml");
            using (var part = package.CreatePart(main, "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml").GetOutputStream())
            {
                part.Write(Encoding.UTF8.GetBytes("<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"/>"));
            }
            package.AddRelationship(main, TargetMode.Internal, PackageRelationshipTypes.CORE_DOCUMENT);
            var properties = new NPOI.POIXMLProperties(package);
            SetProperties(properties);
            // Two slides is the page count OfficeTests expects for pptx.
            properties.ExtendedProperties.GetUnderlyingProperties().Slides = 2;
            properties.ExtendedProperties.GetUnderlyingProperties().SlidesSpecified = true;
            // Commit writes the property parts into the package before Close saves it.
            properties.Commit();
            package.Close();
            return path;
        }
    }
}
