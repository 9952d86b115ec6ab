// Shared by the Aspose.Pdf and Foxit stand-ins: opens a PDF with iTextSharp.LGPLv2.Core and saves it again. The
// library keeps every object of the file, including ones that are no longer referenced, writes strings as literal
// strings, and keeps the XMP stream as it was unless a new packet is given. On save it appends its own name to the
// /Producer entry and sets /ModDate to the time of saving, so the Producer still begins with the value the code set.
using System.IO;
using iTextSharp.text.pdf;

namespace PdfStandIn
{
    internal static class PdfFile
    {
        public static PdfReader Open(string path)
        {
            return new PdfReader(File.ReadAllBytes(path));
        }

        public static void Save(PdfReader reader, string path, byte[] xmp)
        {
            using var output = new FileStream(path, FileMode.Create);
            var stamper = new PdfStamper(reader, output);
            if (xmp != null)
            {
                stamper.XmpMetadata = xmp;
            }
            stamper.Close();
        }

        /// <summary>
        /// The document's Info dictionary, made when the file has none.
        /// </summary>
        public static PdfDictionary Info(PdfReader reader)
        {
            var info = Dictionary(reader.Trailer.Get(PdfName.Info));
            if (info == null)
            {
                info = new PdfDictionary();
                reader.Trailer.Put(PdfName.Info, info);
            }
            return info;
        }

        public static PdfDictionary Dictionary(PdfObject obj)
        {
            return PdfReader.GetPdfObject(obj) as PdfDictionary;
        }

        /// <summary>
        /// The page's annotation array, or null when the page has none.
        /// </summary>
        public static PdfArray Annotations(PdfDictionary page)
        {
            return PdfReader.GetPdfObject(page.Get(PdfName.Annots)) as PdfArray;
        }

        public static void RemoveAnnotation(PdfDictionary page, PdfDictionary annotation)
        {
            var annotations = Annotations(page);
            for (int i = annotations.Size - 1; i >= 0; i--)
            {
                if (Dictionary(annotations[i]) == annotation)
                {
                    annotations.Remove(i);
                }
            }
        }
    }
}
