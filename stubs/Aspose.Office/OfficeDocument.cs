// Stand-in shared by the Aspose.Cells, Aspose.Words and Aspose.Slides stand-ins (Aspose's office libraries need a
// paid licence and are not served): one small reader and writer of a document's built-in and custom properties and
// of the page or slide count the file stores, or where it stores none, the count taken from the document itself.
// Office Open XML (core, extended and custom properties parts) and the older binary formats (summary and document
// summary property sets) go through NPOI; OpenDocument files through their meta.xml; RTF through its \info group
// and user properties; CSV has no properties and is written back as it was. Only properties whose value was changed
// are written; everything else in the file is written back unchanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NPOI;
using NPOI.HPSF;
using NPOI.OpenXml4Net.OPC;
using NPOI.POIFS.FileSystem;

namespace Aspose.Cells.Properties
{
    public class DocumentProperty
    {
        internal DocumentProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class BuiltInDocumentPropertyCollection
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        private string Get(string name) => Values.TryGetValue(name, out var value) ? value : null;

        public string Title { get => Get(nameof(Title)); set => Values[nameof(Title)] = value; }
        public string Author { get => Get(nameof(Author)); set => Values[nameof(Author)] = value; }
        public string LastSavedBy { get => Get(nameof(LastSavedBy)); set => Values[nameof(LastSavedBy)] = value; }
        public string Subject { get => Get(nameof(Subject)); set => Values[nameof(Subject)] = value; }
        public string Keywords { get => Get(nameof(Keywords)); set => Values[nameof(Keywords)] = value; }
        public string Category { get => Get(nameof(Category)); set => Values[nameof(Category)] = value; }
        public string Comments { get => Get(nameof(Comments)); set => Values[nameof(Comments)] = value; }
        public string Company { get => Get(nameof(Company)); set => Values[nameof(Company)] = value; }
        public string Manager { get => Get(nameof(Manager)); set => Values[nameof(Manager)] = value; }
    }

    public class CustomDocumentPropertyCollection : IEnumerable<DocumentProperty>
    {
        internal readonly List<DocumentProperty> Items = new List<DocumentProperty>();
        internal readonly HashSet<string> Removed = new HashSet<string>();

        public void Remove(string name)
        {
            Items.RemoveAll(p => p.Name == name);
            Removed.Add(name);
        }

        public void Clear()
        {
            foreach (var property in Items.ToList())
            {
                Remove(property.Name);
            }
        }

        public IEnumerator<DocumentProperty> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class OfficeDocument : IDisposable
    {
        private readonly string path;
        private readonly string extension;
        private readonly Dictionary<string, string> loaded;
        private string outputPath;
        protected int StoredPageCount;

        protected OfficeDocument(string path)
        {
            this.path = path;
            extension = Path.GetExtension(path).ToLower();
            Process();
            loaded = new Dictionary<string, string>(BuiltInDocumentProperties.Values);
        }

        public BuiltInDocumentPropertyCollection BuiltInDocumentProperties { get; } = new BuiltInDocumentPropertyCollection();

        public CustomDocumentPropertyCollection CustomDocumentProperties { get; } = new CustomDocumentPropertyCollection();

        /// <summary>
        /// Aspose.Words and Aspose.Cells choose the output format from the extension of the file
        /// name passed to Save. This stub always writes the input's own format, whatever extension
        /// outputPath has.
        /// </summary>
        public void Save(string outputPath)
        {
            this.outputPath = outputPath;
            Process();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Reads the file's properties when opening, and writes the changed ones to outputPath when saving.
        /// </summary>
        private void Process()
        {
            switch (extension)
            {
                case ".docx":
                case ".xlsx":
                case ".pptx":
                    OfficeOpenXml();
                    break;
                case ".doc":
                case ".xls":
                case ".ppt":
                    Binary();
                    break;
                case ".odt":
                case ".ods":
                case ".odp":
                    OpenDocument();
                    break;
                case ".rtf":
                    Rtf();
                    break;
                default:
                    if (outputPath != null)
                    {
                        File.Copy(path, outputPath, true);
                    }
                    break;
            }
        }

        private void Property(string name, Func<string> read, Action<string> write)
        {
            if (outputPath == null)
            {
                BuiltInDocumentProperties.Values[name] = read();
            }
            else if (BuiltInDocumentProperties.Values[name] != loaded[name])
            {
                write(BuiltInDocumentProperties.Values[name]);
            }
        }

        private void OfficeOpenXml()
        {
            var package = OPCPackage.Open(new MemoryStream(File.ReadAllBytes(path)));
            var properties = new POIXMLProperties(package);
            var core = properties.CoreProperties;
            var extended = properties.ExtendedProperties.GetUnderlyingProperties();
            Property("Title", () => core.Title, v => core.Title = v);
            Property("Author", () => core.Creator, v => core.Creator = v);
            Property("LastSavedBy", () => core.LastModifiedByUser, v => core.LastModifiedByUser = v);
            Property("Subject", () => core.Subject, v => core.Subject = v);
            Property("Keywords", () => core.Keywords, v => core.Keywords = v);
            Property("Category", () => core.Category, v => core.Category = v);
            Property("Comments", () => core.Description, v => core.Description = v);
            Property("Company", () => extended.Company, v => extended.Company = v);
            Property("Manager", () => extended.Manager, v => extended.Manager = v);

            var custom = properties.CustomProperties.GetUnderlyingProperties().GetPropertyList();
            if (outputPath == null)
            {
                StoredPageCount = extension == ".pptx" ? extended.Slides : extended.Pages;
                if (StoredPageCount == 0 && extension == ".pptx")
                {
                    // A presentation that stores no slide count: its slides are its parts of the slide content type.
                    StoredPageCount = package.GetPartsByContentType("application/vnd.openxmlformats-officedocument.presentationml.slide+xml").Count;
                }
                CustomDocumentProperties.Items.AddRange(custom.Select(p => new DocumentProperty(p.name, p.Item)));
                return;
            }
            custom.RemoveAll(p => CustomDocumentProperties.Removed.Contains(p.name));
            properties.Commit();
            using var output = File.Create(outputPath);
            package.Save(output);
        }

        private void Binary()
        {
            using var input = File.OpenRead(path);
            var fileSystem = new POIFSFileSystem(input);
            var document = new HPSFPropertiesOnlyDocument(fileSystem);
            var summary = document.SummaryInformation;
            var documentSummary = document.DocumentSummaryInformation;
            Property("Title", () => summary?.Title, v => summary.Title = v);
            Property("Author", () => summary?.Author, v => summary.Author = v);
            Property("LastSavedBy", () => summary?.LastAuthor, v => summary.LastAuthor = v);
            Property("Subject", () => summary?.Subject, v => summary.Subject = v);
            Property("Keywords", () => summary?.Keywords, v => summary.Keywords = v);
            Property("Comments", () => summary?.Comments, v => summary.Comments = v);
            Property("Category", () => documentSummary?.Category, v => documentSummary.Category = v);
            Property("Company", () => documentSummary?.Company, v => documentSummary.Company = v);
            Property("Manager", () => documentSummary?.Manager, v => documentSummary.Manager = v);

            var custom = documentSummary?.CustomProperties;
            if (outputPath == null)
            {
                StoredPageCount = (extension == ".ppt" ? documentSummary?.SlideCount : summary?.PageCount) ?? 0;
                if (StoredPageCount == 0 && extension != ".xls")
                {
                    StoredPageCount = extension == ".ppt" ? PowerPointSlides(fileSystem) : WordPages(fileSystem);
                }
                foreach (string name in custom?.NameSet() ?? new List<string>())
                {
                    CustomDocumentProperties.Items.Add(new DocumentProperty(name, custom[name]));
                }
                return;
            }
            if (custom != null)
            {
                foreach (var name in CustomDocumentProperties.Removed)
                {
                    custom.Remove(name);
                }
                documentSummary.CustomProperties = custom;
            }
            using var output = File.Create(outputPath);
            document.Write(output);
        }

        private static byte[] StreamBytes(POIFSFileSystem fileSystem, string name)
        {
            using var stream = fileSystem.CreateDocumentInputStream(name);
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }

        /// <summary>
        /// The page count a Word binary keeps in its document properties ([MS-DOC]: the FIB's fcDop and lcbDop
        /// point at the DOP in the table stream, whose cPg is at offset 46).
        /// </summary>
        private static int WordPages(POIFSFileSystem fileSystem)
        {
            var fib = StreamBytes(fileSystem, "WordDocument");
            var table = StreamBytes(fileSystem, (BitConverter.ToUInt16(fib, 0x0A) & 0x0200) != 0 ? "1Table" : "0Table");
            var dop = BitConverter.ToInt32(fib, 0x192);
            return BitConverter.ToInt32(fib, 0x196) >= 48 ? BitConverter.ToInt16(table, dop + 46) : 0;
        }

        /// <summary>
        /// The slides a PowerPoint binary lists ([MS-PPT]: the SlidePersistAtom records of the slide list, the
        /// SlideListWithTextContainer of instance 0, in the last DocumentContainer of the PowerPoint Document stream).
        /// </summary>
        private static int PowerPointSlides(POIFSFileSystem fileSystem)
        {
            var data = StreamBytes(fileSystem, "PowerPoint Document");

            IEnumerable<(int Type, int Instance, int Start, int End)> Records(int start, int end)
            {
                for (var offset = start; offset + 8 <= end; offset += 8 + BitConverter.ToInt32(data, offset + 4))
                {
                    yield return (BitConverter.ToUInt16(data, offset + 2), BitConverter.ToUInt16(data, offset) >> 4, offset + 8, offset + 8 + BitConverter.ToInt32(data, offset + 4));
                }
            }
            return Records(0, data.Length).Where(r => r.Type == 0x03E8)
                .Select(document => Records(document.Start, document.End).Where(r => r.Type == 0x0FF0 && r.Instance == 0)
                    .Sum(list => Records(list.Start, list.End).Count(r => r.Type == 0x03F3)))
                .LastOrDefault();
        }

        private void OpenDocument()
        {
            if (outputPath != null)
            {
                File.Copy(path, outputPath, true);
            }
            using var zip = ZipFile.Open(outputPath ?? path, outputPath == null ? ZipArchiveMode.Read : ZipArchiveMode.Update);
            var entry = zip.GetEntry("meta.xml");
            if (entry == null)
            {
                return;
            }
            XDocument xml;
            using (var stream = entry.Open())
            {
                xml = XDocument.Load(stream);
            }
            XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            XNamespace meta = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            var root = xml.Root.Element(office + "meta");

            void Element(string name, XName element) => Property(name, () => root.Element(element)?.Value, v => root.Element(element).Value = v);
            Element("Title", dc + "title");
            Element("Author", meta + "initial-creator");
            Element("LastSavedBy", dc + "creator");
            Element("Subject", dc + "subject");
            Element("Comments", dc + "description");
            Property("Keywords", () => root.Elements(meta + "keyword").Any() ? string.Join(", ", root.Elements(meta + "keyword").Select(k => k.Value)) : null, v =>
            {
                root.Elements(meta + "keyword").Remove();
                if (v != "")
                {
                    root.Add(new XElement(meta + "keyword", v));
                }
            });

            var custom = root.Elements(meta + "user-defined");
            if (outputPath == null)
            {
                StoredPageCount = (int?)root.Element(meta + "document-statistic")?.Attribute(meta + "page-count") ?? 0;
                if (StoredPageCount == 0 && extension == ".odp" && zip.GetEntry("content.xml") is { } content)
                {
                    // A presentation stores no page count: its slides are the draw:page elements of its content.
                    using var stream = content.Open();
                    StoredPageCount = XDocument.Load(stream).Descendants((XNamespace)"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0" + "page").Count();
                }
                CustomDocumentProperties.Items.AddRange(custom.Select(p => new DocumentProperty((string)p.Attribute(meta + "name"), p.Value)));
                return;
            }
            custom.Where(p => CustomDocumentProperties.Removed.Contains((string)p.Attribute(meta + "name"))).Remove();
            entry.Delete();
            using var output = zip.CreateEntry("meta.xml").Open();
            xml.Save(output);
        }

        private void Rtf()
        {
            var text = File.ReadAllText(path, Encoding.Latin1);

            void Group(string name, string keyword)
            {
                // The group may be marked as optional (\*), and it may stand more than once: every one is written.
                var group = new Regex(@"(?<=\{(?:\\\*)?\\" + keyword + @" ?)(?:\\[\\{}]|[^\\{}])*(?=\})");
                Property(name, () => group.Match(text) is { Success: true } m ? Regex.Replace(m.Value, @"\\([\\{}])", "$1") : null,
                    v => text = group.Replace(text, Regex.Replace(v, @"[\\{}]", @"\$0").Replace("$", "$$")));
            }
            Group("Title", "title");
            Group("Author", "author");
            Group("LastSavedBy", "operator");
            Group("Subject", "subject");
            Group("Keywords", "keywords");
            Group("Comments", "doccomm");
            Group("Category", "category");
            Group("Company", "company");
            Group("Manager", "manager");

            var custom = new Regex(@"\{\\propname (?<name>[^}]*)\}\\proptype\d+\{\\staticval ?(?<value>[^}]*)\}");
            if (outputPath == null)
            {
                var pages = Regex.Match(text, @"\\nofpages(\d+)");
                // Without \nofpages, the pages are the page breaks plus one: \page in the text, or \pagebb on the paragraph
                // after the break.
                StoredPageCount = pages.Success ? int.Parse(pages.Groups[1].Value) : Regex.Matches(text, @"\\page(?:bb)?(?![a-z\d])").Count + 1;
                CustomDocumentProperties.Items.AddRange(custom.Matches(text).Select(m => new DocumentProperty(m.Groups["name"].Value, m.Groups["value"].Value)));
                return;
            }
            text = custom.Replace(text, m => CustomDocumentProperties.Removed.Contains(m.Groups["name"].Value) ? "" : m.Value);
            File.WriteAllText(outputPath, text, Encoding.Latin1);
        }
    }
}

namespace Aspose.Cells
{
    public class Workbook : Properties.OfficeDocument
    {
        public Workbook(string path) : base(path)
        {
        }
    }
}

namespace Aspose.Words
{
    public class Document : Aspose.Cells.Properties.OfficeDocument
    {
        public Document(string path) : base(path)
        {
        }

        /// <summary>
        /// Aspose.Words computes PageCount by laying out the document's pages. This stub returns
        /// only the count stored in the file, or the count it takes from the file at load.
        /// </summary>
        public int PageCount => StoredPageCount;
    }
}

namespace Aspose.Slides
{
    public class Presentation : Aspose.Cells.Properties.OfficeDocument
    {
        public Presentation(string path) : base(path)
        {
        }

        public int SlideCount => StoredPageCount;
    }
}
