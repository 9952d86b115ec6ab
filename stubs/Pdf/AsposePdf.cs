// Stand-in for Aspose.PDF (a paid licence, refused by the registry): the document, its Info dictionary, its XMP
// metadata, pages, annotations, images and embedded files over iTextSharp.LGPLv2.Core (see PdfFile.cs). Images are
// read and written with Magick.NET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Optimization;
using ImageMagick;
using iTextSharp.text.pdf;
using PdfStandIn;

namespace Aspose.Pdf
{
    public class Document : IDisposable
    {
        private readonly PdfReader reader;

        public Document(string path)
        {
            reader = PdfFile.Open(path);
            Info = new DocumentInfo(reader);
            Metadata = new Metadata(reader.Metadata);
            Pages = new PageCollection(reader);
            EmbeddedFiles = new EmbeddedFileCollection(reader);
        }

        public DocumentInfo Info { get; }
        public Metadata Metadata { get; }
        public PageCollection Pages { get; }
        public EmbeddedFileCollection EmbeddedFiles { get; }

        public void OptimizeResources(OptimizationOptions options)
        {
            // Either flag triggers the same removal of unreachable objects here, whereas
            // Aspose.PDF treats unused objects and unused streams as two separate options.
            if (options.RemoveUnusedObjects || options.RemoveUnusedStreams)
            {
                reader.RemoveUnusedObjects();
            }
        }

        /// <summary>
        /// The reader already rebuilds a broken cross-reference table when it opens a file, so there is
        /// nothing left to repair.
        /// </summary>
        public void Repair()
        {
        }

        public void Save(string path) => PdfFile.Save(reader, path, Metadata.ToXmp());

        public void Dispose() => reader.Close();
    }

    public class DocumentInfo
    {
        private readonly PdfDictionary info;

        internal DocumentInfo(PdfReader reader)
        {
            info = PdfFile.Info(reader);
        }

        public string this[string key]
        {
            get => (PdfReader.GetPdfObject(info.Get(new PdfName(key))) as PdfString)?.ToUnicodeString();
            set
            {
                if (value == null)
                    info.Remove(new PdfName(key));
                else
                    info.Put(new PdfName(key), new PdfString(value, PdfObject.TEXT_UNICODE));
            }
        }

        public IEnumerable<string> Keys => info.Keys.Select(k => PdfName.DecodeName(k.ToString())).ToList();

        public string Title { get => this["Title"]; set => this["Title"] = value; }
        public string Author { get => this["Author"]; set => this["Author"] = value; }
        public string Creator { get => this["Creator"]; set => this["Creator"] = value; }
        public string Subject { get => this["Subject"]; set => this["Subject"] = value; }
        public string Keywords { get => this["Keywords"]; set => this["Keywords"] = value; }
        public string Producer { get => this["Producer"]; set => this["Producer"] = value; }

        /// <summary>
        /// Read as local time; throws when the entry is missing.
        /// </summary>
        public DateTime CreationDate { get => GetDate("CreationDate"); set => info.Put(PdfName.Creationdate, new PdfDate(value)); }
        public DateTime ModDate { get => GetDate("ModDate"); set => info.Put(PdfName.Moddate, new PdfDate(value)); }

        // PdfDate.Decode gives the UTC clock time marked as local.
        private DateTime GetDate(string key) => DateTime.SpecifyKind(PdfDate.Decode(this[key] ?? throw new InvalidOperationException(key + " is not set")), DateTimeKind.Utc).ToLocalTime();

        public void Remove(string key) => info.Remove(new PdfName(key));

        public void Clear()
        {
            foreach (var key in info.Keys.ToList())
            {
                info.Remove(key);
            }
        }
    }

    public class XmpValue
    {
        private readonly string text;
        internal readonly XElement Element;

        internal XmpValue(string text, XElement element)
        {
            this.text = text;
            Element = element;
        }

        public static explicit operator XmpValue(string text) => new XmpValue(text, null);

        public DateTime ToDateTime() => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        public override string ToString() => text;
    }

    /// <summary>
    /// The document's XMP properties, keyed "prefix:name". A new packet is written on save only when a property
    /// was changed.
    /// </summary>
    public class Metadata
    {
        private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        private static readonly string[] LanguageAlternatives = { "dc:title", "dc:description", "dc:rights" };
        private readonly Dictionary<string, XNamespace> namespaces = new Dictionary<string, XNamespace>
        {
            ["dc"] = "http://purl.org/dc/elements/1.1/",
            ["xmp"] = "http://ns.adobe.com/xap/1.0/",
            ["pdf"] = "http://ns.adobe.com/pdf/1.3/",
            ["xmpMM"] = "http://ns.adobe.com/xap/1.0/mm/",
            ["pdfaid"] = "http://www.aiim.org/pdfa/ns/id/",
            ["pdfuaid"] = "http://www.aiim.org/pdfua/ns/id/"
        };
        private readonly Dictionary<string, XmpValue> properties = new Dictionary<string, XmpValue>();
        private bool changed;

        internal Metadata(byte[] xmp)
        {
            if (xmp == null)
            {
                return;
            }
            var packet = XDocument.Load(new MemoryStream(xmp));
            foreach (var description in packet.Descendants(Rdf + "Description"))
            {
                foreach (var attribute in description.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != Rdf && a.Name.Namespace != XNamespace.None))
                {
                    properties[Key(description, attribute.Name)] = new XmpValue(attribute.Value, null);
                }
                foreach (var element in description.Elements())
                {
                    var items = element.Descendants(Rdf + "li").Select(li => li.Value).ToList();
                    properties[Key(description, element.Name)] = new XmpValue(items.Count > 0 ? string.Join(", ", items) : element.Value, element);
                }
            }
        }

        private string Key(XElement description, XName name)
        {
            var prefix = description.GetPrefixOfNamespace(name.Namespace) ?? namespaces.FirstOrDefault(n => n.Value == name.Namespace).Key;
            namespaces.TryAdd(prefix, name.Namespace);
            return prefix + ":" + name.LocalName;
        }

        public XmpValue this[string key]
        {
            get => properties.TryGetValue(key, out var value) ? value : null;
            set
            {
                if (!namespaces.ContainsKey(key.Split(':')[0]))
                {
                    throw new InvalidOperationException("The XMP namespace prefix is not registered: " + key);
                }
                properties[key] = value;
                changed = true;
            }
        }

        public IEnumerable<string> Keys => properties.Keys.ToList();

        public void RegisterNamespaceUri(string prefix, string uri) => namespaces[prefix] = uri;

        public void Remove(string key) => changed |= properties.Remove(key);

        public void Clear()
        {
            properties.Clear();
            changed = true;
        }

        internal byte[] ToXmp()
        {
            if (!changed)
            {
                return null;
            }
            var description = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", ""));
            foreach (var prefix in properties.Keys.Select(k => k.Split(':')[0]).Distinct())
            {
                description.Add(new XAttribute(XNamespace.Xmlns + prefix, namespaces[prefix].NamespaceName));
            }
            foreach (var (key, value) in properties)
            {
                var name = namespaces[key.Split(':')[0]] + key.Split(':')[1];
                object content = LanguageAlternatives.Contains(key)
                    ? new XElement(Rdf + "Alt", new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), value.ToString()))
                    : value.ToString();
                description.Add(value.Element != null ? new XElement(name, value.Element.Attributes().Where(a => !a.IsNamespaceDeclaration), value.Element.Nodes()) : new XElement(name, content));
            }
            XNamespace x = "adobe:ns:meta/";
            var xmpmeta = new XElement(x + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", x.NamespaceName),
                new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), description));
            return Encoding.UTF8.GetBytes("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" + xmpmeta + "<?xpacket end=\"w\"?>");
        }
    }

    public class PageCollection
    {
        private readonly PdfReader reader;

        internal PageCollection(PdfReader reader)
        {
            this.reader = reader;
        }

        public int Count => reader.NumberOfPages;

        /// <summary>
        /// Pages are counted from 1.
        /// </summary>
        public Page this[int number] => new Page(reader, number);
    }

    public class Page
    {
        internal Page(PdfReader reader, int number)
        {
            var dictionary = reader.GetPageN(number);
            Number = number;
            Annotations = new AnnotationCollection(reader, dictionary);
            Resources = new Resources(dictionary);
        }

        public int Number { get; }
        public AnnotationCollection Annotations { get; }
        public Resources Resources { get; }
    }

    public class AnnotationCollection
    {
        private readonly PdfReader reader;
        private readonly PdfDictionary page;

        internal AnnotationCollection(PdfReader reader, PdfDictionary page)
        {
            this.reader = reader;
            this.page = page;
        }

        public int Count => PdfFile.Annotations(page)?.Size ?? 0;

        /// <summary>
        /// Annotations are counted from 1.
        /// </summary>
        public Annotation this[int index]
        {
            get
            {
                var dictionary = PdfFile.Dictionary(PdfFile.Annotations(page)[index - 1]);
                var subtype = dictionary.GetAsName(PdfName.Subtype);
                if (PdfName.Link.Equals(subtype))
                    return new LinkAnnotation(reader, page, dictionary);
                if (PdfName.Fileattachment.Equals(subtype))
                    return new FileAttachmentAnnotation(reader, page, dictionary);
                // Every subtype other than /Link and /FileAttachment comes back as a plain
                // Annotation here. Aspose.PDF returns its own class for each subtype, such as
                // TextAnnotation or WidgetAnnotation, so type checks against those classes never
                // match in this stub.
                return new Annotation(reader, page, dictionary);
            }
        }

        public void Delete(Annotation annotation) => PdfFile.RemoveAnnotation(page, annotation.Dictionary);

        public void Remove(Annotation annotation) => Delete(annotation);
    }

    public class Resources
    {
        internal Resources(PdfDictionary page)
        {
            Images = new XImageCollection(page);
        }

        public XImageCollection Images { get; }
    }

    public class XImageCollection
    {
        private readonly PdfDictionary page;

        internal XImageCollection(PdfDictionary page)
        {
            this.page = page;
        }

        private List<PrStream> Streams()
        {
            var xobjects = PdfFile.Dictionary(PdfFile.Dictionary(page.Get(PdfName.Resources))?.Get(PdfName.Xobject));
            return xobjects == null ? new List<PrStream>() : xobjects.Keys
                .Select(k => PdfReader.GetPdfObject(xobjects.Get(k)) as PrStream)
                .Where(s => s != null && PdfName.Image.Equals(s.GetAsName(PdfName.Subtype)))
                .ToList();
        }

        public int Count => Streams().Count;

        /// <summary>
        /// Images are counted from 1.
        /// </summary>
        public XImage this[int index] => new XImage(Streams()[index - 1]);

        /// <summary>
        /// Replaces the image's data with the given JPEG.
        /// </summary>
        public void Replace(int index, Stream jpeg)
        {
            var stream = Streams()[index - 1];
            var bytes = new MemoryStream();
            jpeg.CopyTo(bytes);
            var data = bytes.ToArray();
            var info = new MagickImageInfo(data);
            // The incoming bytes are stored unchanged and marked /DCTDecode, so only JPEG data
            // fits here, whereas Aspose.PDF's Replace also accepts other image formats. Entries of
            // the old image that are not overwritten below, such as /SMask or /Decode, stay on the
            // stream.
            stream.SetData(data, false);
            stream.Put(PdfName.Filter, PdfName.Dctdecode);
            stream.Remove(PdfName.Decodeparms);
            stream.Put(PdfName.Width, new PdfNumber((int)info.Width));
            stream.Put(PdfName.Height, new PdfNumber((int)info.Height));
            stream.Put(PdfName.Bitspercomponent, new PdfNumber(8));
            stream.Put(PdfName.Colorspace, info.ColorSpace == ColorSpace.Gray ? PdfName.Devicegray : info.ColorSpace == ColorSpace.CMYK ? PdfName.Devicecmyk : PdfName.Devicergb);
        }
    }

    public class XImage
    {
        private readonly PrStream stream;

        internal XImage(PrStream stream)
        {
            this.stream = stream;
        }

        public void Save(Stream output) => Save(output, System.Drawing.Imaging.ImageFormat.Png);

        /// <summary>
        /// A JPEG image is written as its own bytes, metadata included, once the filters before /DCTDecode are
        /// undone; any other image is decoded and encoded in the given format.
        /// </summary>
        public void Save(Stream output, System.Drawing.Imaging.ImageFormat format)
        {
            var filter = PdfReader.GetPdfObject(stream.Get(PdfName.Filter));
            var filters = filter as PdfArray;
            // Aspose.PDF encodes the image in the requested format. Here a /DCTDecode image keeps
            // its JPEG bytes whatever format is asked for, so a call asking for PNG still gets
            // JPEG data.
            if (PdfName.Dctdecode.Equals(filter) || filters?.Size > 0 && PdfName.Dctdecode.Equals(PdfReader.GetPdfObject(filters[filters.Size - 1])))
            {
                var bytes = PdfReader.GetStreamBytesRaw(stream);
                if (filters?.Size > 1)
                {
                    var before = new PdfArray(filters);
                    before.Remove(before.Size - 1);
                    stream.Put(PdfName.Filter, before);
                    bytes = PdfReader.GetStreamBytes(stream);
                    stream.Put(PdfName.Filter, filters);
                }
                output.Write(bytes, 0, bytes.Length);
                return;
            }
            var colorSpace = PdfReader.GetPdfObject(stream.Get(PdfName.Colorspace));
            // Any colour space other than /DeviceGray and /DeviceCMYK, such as /Indexed or
            // /ICCBased, is read as three-component RGB here, whereas Aspose.PDF decodes those
            // colour spaces as they are.
            var settings = new MagickReadSettings
            {
                Width = (uint)stream.GetAsNumber(PdfName.Width).IntValue,
                Height = (uint)stream.GetAsNumber(PdfName.Height).IntValue,
                Format = PdfName.Devicegray.Equals(colorSpace) ? MagickFormat.Gray : PdfName.Devicecmyk.Equals(colorSpace) ? MagickFormat.Cmyk : MagickFormat.Rgb,
                Depth = (uint)(stream.GetAsNumber(PdfName.Bitspercomponent)?.IntValue ?? 8)
            };
            using var image = new MagickImage(PdfReader.GetStreamBytes(stream), settings);
            image.Write(output, format.Equals(System.Drawing.Imaging.ImageFormat.Jpeg) ? MagickFormat.Jpeg : format.Equals(System.Drawing.Imaging.ImageFormat.Bmp) ? MagickFormat.Bmp : MagickFormat.Png);
        }
    }

    public class EmbeddedFileCollection
    {
        private readonly PdfReader reader;

        internal EmbeddedFileCollection(PdfReader reader)
        {
            this.reader = reader;
        }

        public void Delete() => PdfFile.Dictionary(reader.Catalog.Get(PdfName.Names))?.Remove(PdfName.Embeddedfiles);
    }
}

namespace Aspose.Pdf.Annotations
{
    public class Annotation
    {
        private readonly PdfReader reader;
        private readonly PdfDictionary page;
        internal readonly PdfDictionary Dictionary;

        internal Annotation(PdfReader reader, PdfDictionary page, PdfDictionary dictionary)
        {
            this.reader = reader;
            this.page = page;
            Dictionary = dictionary;
        }

        /// <summary>
        /// Draws the annotation's normal appearance into the page content, at the lower left corner of its
        /// rectangle. An annotation with no appearance leaves the page as it is.
        /// </summary>
        public void Flatten()
        {
            var appearance = PdfFile.Dictionary(Dictionary.Get(PdfName.Ap))?.Get(PdfName.N);
            var rect = PdfReader.GetPdfObject(Dictionary.Get(PdfName.Rect)) as PdfArray;
            if (!(PdfReader.GetPdfObject(appearance) is PdfStream) || rect == null)
            {
                return;
            }
            var resources = PdfFile.Dictionary(page.Get(PdfName.Resources));
            if (resources == null)
            {
                resources = new PdfDictionary();
                page.Put(PdfName.Resources, resources);
            }
            var xobjects = PdfFile.Dictionary(resources.Get(PdfName.Xobject));
            if (xobjects == null)
            {
                xobjects = new PdfDictionary();
                resources.Put(PdfName.Xobject, xobjects);
            }
            var name = "Flat" + xobjects.Size;
            xobjects.Put(new PdfName(name), appearance);

            var x = rect.GetAsNumber(0).FloatValue.ToString(CultureInfo.InvariantCulture);
            var y = rect.GetAsNumber(1).FloatValue.ToString(CultureInfo.InvariantCulture);
            var content = new PrStream(reader, Encoding.ASCII.GetBytes($"q 1 0 0 1 {x} {y} cm /{name} Do Q"));
            var contents = PdfReader.GetPdfObject(page.Get(PdfName.Contents));
            var array = contents as PdfArray ?? new PdfArray();
            if (contents is PdfStream)
            {
                array.Add(page.Get(PdfName.Contents));
            }
            array.Add(reader.AddPdfObject(content));
            // Aspose.PDF's Flatten also removes the annotation from the page. Here the annotation
            // dictionary stays in the page's /Annots after its appearance is drawn, so it is shown
            // twice unless the caller deletes it as well.
            page.Put(PdfName.Contents, array);
        }
    }

    public class LinkAnnotation : Annotation
    {
        internal LinkAnnotation(PdfReader reader, PdfDictionary page, PdfDictionary dictionary) : base(reader, page, dictionary)
        {
        }
    }

    public class FileAttachmentAnnotation : Annotation
    {
        internal FileAttachmentAnnotation(PdfReader reader, PdfDictionary page, PdfDictionary dictionary) : base(reader, page, dictionary)
        {
        }
    }
}

namespace Aspose.Pdf.Optimization
{
    public class OptimizationOptions
    {
        public bool RemoveUnusedObjects { get; set; }
        public bool RemoveUnusedStreams { get; set; }
    }
}
