// Stand-in for the Foxit PDF SDK (not served): documents, pages, annotations and the Info dictionary's metadata
// over iTextSharp.LGPLv2.Core (see PdfFile.cs). SaveAs takes Foxit's save flags and writes the file as PdfFile does.
using System;
using System.Collections.Generic;
using System.Linq;
using foxit.common;
using foxit.pdf.annots;
using iTextSharp.text.pdf;
using PdfStandIn;

namespace foxit.common
{
    public class WStringArray
    {
        private readonly List<string> items = new List<string>();

        public void Add(string value) => items.Add(value);

        public uint GetSize() => (uint)items.Count;

        public string GetAt(uint index) => items[(int)index];
    }
}

namespace foxit.pdf
{
    public class PDFDoc : IDisposable
    {
        private readonly string path;
        internal PdfReader Reader;

        public PDFDoc(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The password is ignored here and nothing is returned. Foxit's Load uses the password to
        /// open encrypted files and reports failure as an error code.
        /// </summary>
        public void Load(string password)
        {
            Reader = PdfFile.Open(path);
        }

        public int GetPageCount() => Reader.NumberOfPages;

        /// <summary>
        /// Pages are counted from 0.
        /// </summary>
        public PDFPage GetPage(int index) => new PDFPage(Reader.GetPageN(index + 1));

        /// <summary>
        /// The flags are ignored: every save rewrites the whole file through PdfFile.Save with no
        /// new XMP packet. Foxit's SaveAs honours flags such as incremental saving.
        /// </summary>
        public void SaveAs(string outputPath, int flags) => PdfFile.Save(Reader, outputPath, null);

        public void Dispose() => Reader?.Close();
    }

    public class PDFPage : IDisposable
    {
        private readonly PdfDictionary page;

        internal PDFPage(PdfDictionary page)
        {
            this.page = page;
        }

        public int GetAnnotCount() => PdfFile.Annotations(page)?.Size ?? 0;

        public Annot GetAnnot(int index) => new Annot(PdfFile.Dictionary(PdfFile.Annotations(page)[index]));

        public void RemoveAnnot(Annot annotation) => PdfFile.RemoveAnnotation(page, annotation.Dictionary);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The document's Info dictionary; customer keys are the entries that are not standard Info keys.
    /// </summary>
    public class Metadata : IDisposable
    {
        private static readonly string[] StandardKeys = { "Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate", "Trapped" };
        private readonly PdfDictionary info;

        public Metadata(PDFDoc doc)
        {
            info = PdfFile.Info(doc.Reader);
        }

        public bool IsEmpty() => info.Size == 0;

        public WStringArray GetValues(string key)
        {
            var values = new WStringArray();
            var value = PdfReader.GetPdfObject(info.Get(new PdfName(key))) as PdfString;
            if (value != null)
            {
                values.Add(value.ToUnicodeString());
            }
            return values;
        }

        public void SetValues(string key, WStringArray values)
        {
            var list = Enumerable.Range(0, (int)values.GetSize()).Select(i => values.GetAt((uint)i));
            info.Put(new PdfName(key), new PdfString(string.Join("; ", list), PdfObject.TEXT_UNICODE));
        }

        public WStringArray GetCustomerKeys()
        {
            var keys = new WStringArray();
            foreach (var name in info.Keys.Select(k => PdfName.DecodeName(k.ToString())).Where(k => !StandardKeys.Contains(k)))
            {
                keys.Add(name);
            }
            return keys;
        }

        public void RemoveCustomerKey(string key) => info.Remove(new PdfName(key));

        public void Dispose()
        {
        }
    }
}

namespace foxit.pdf.annots
{
    public class Annot : IDisposable
    {
        public enum Type { e_UnknownType, e_Link, e_FileAttachment }

        internal readonly PdfDictionary Dictionary;

        public Annot(Annot annotation) : this(annotation.Dictionary)
        {
        }

        internal Annot(PdfDictionary dictionary)
        {
            Dictionary = dictionary;
        }

        public new Type GetType()
        {
            var subtype = Dictionary.GetAsName(PdfName.Subtype);
            return PdfName.Link.Equals(subtype) ? Type.e_Link : PdfName.Fileattachment.Equals(subtype) ? Type.e_FileAttachment : Type.e_UnknownType;
        }

        public void Dispose()
        {
        }
    }

    public class Link : Annot
    {
        public Link(Annot annotation) : base(annotation)
        {
        }

        public void RemoveAction() => Dictionary.Remove(PdfName.A);
    }
}
