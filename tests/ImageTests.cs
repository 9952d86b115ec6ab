/*
 * Writes a JPEG that carries EXIF, checked with MetadataExtractor before cleaning, and cleans it
 * with the default settings. It then expects a new _ano.jpg copy with no EXIF directory, marked as
 * changed.
 */
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Xunit;

namespace DaltaRo.Tests
{
    public class ImageTests
    {
        [Fact]
        public void JpegComesOutWithoutExif()
        {
            var path = Path.Combine(TestFiles.Folder(), "photo.jpg");
            File.WriteAllBytes(path, TestFiles.Jpeg(true));
            Assert.NotEmpty(ImageMetadataReader.ReadMetadata(path).OfType<ExifIfd0Directory>());

            var document = Host.Clean(path, Host.Settings());

            Assert.Equal(path + "_ano.jpg", document.Media[0].FileName);
            Assert.Empty(ImageMetadataReader.ReadMetadata(document.Media[0].FileName).OfType<ExifDirectoryBase>());
            Assert.True(document.Media[0].Metadata.IsDocumentChanged);
        }
    }
}
