// Stand-in for Aspose.Imaging (a paid licence, refused by the registry): loading an image and saving it again as
// a JPEG, with Magick.NET. A JPEG saved with no EXIF and no XMP data carries no metadata profile at all.
using System;
using System.IO;
using ImageMagick;

namespace Aspose.Imaging
{
    public class Image : IDisposable
    {
        private readonly MagickImage image;

        private Image(MagickImage image)
        {
            this.image = image;
        }

        public static Image Load(Stream stream) => new Image(new MagickImage(stream));

        public void Save(Stream output, ImageOptions.JpegOptions options)
        {
            image.Strip();
            if (options.ExifData != null)
            {
                image.SetProfile(new ExifProfile(options.ExifData));
            }
            if (options.XmpData != null)
            {
                image.SetProfile(new XmpProfile(options.XmpData));
            }
            image.Write(output, MagickFormat.Jpeg);
        }

        public void Dispose() => image.Dispose();
    }
}

namespace Aspose.Imaging.ImageOptions
{
    public class JpegOptions
    {
        /// <summary>
        /// The raw EXIF block to write, or null for none.
        /// </summary>
        public byte[] ExifData { get; set; }

        /// <summary>
        /// The XMP packet to write, or null for none.
        /// </summary>
        public byte[] XmpData { get; set; }
    }
}
