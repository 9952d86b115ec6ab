using System;
using System.Collections.Generic;
using MetadataExtractor;
using MelbeTor.Structures;
using CECommon.Structures;
using DaltaRo.Helpers;
using DaltaRo.Settings;

namespace DaltaRo.MetadataCleaners
{
    /// <summary>
    /// Checks an image file for non-technical metadata and strips all of it through ExifToolHelper
    /// when any is found.
    /// </summary>
    internal class ImageMetadataCleaner
    {
        /// <summary>
        /// Always returns 1. When no metadata was found, the file is copied to the output as it is.
        /// The author and property lists gathered here are not returned.
        /// </summary>
        public int Clean(string fileName, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            var documentMetadata = new DocumentMetadata();
            var imageMetadata = new PdfImageMetadata();

            var directories = ImageMetadataReader.ReadMetadata(fileName);

            // exclude irrelevant directories related to technical information
            // directories with relevant metadata will raise the flag to remove all metadata
            var technicalDirectories = new List<string> { "JFIF", "HUFFMAN", "JPEG", "FILE TYPE", "ADOBE JPEG" };

            var removeMetadata = false;
            foreach (var directory in directories)
            {
                // Any tag in a directory outside the technical list is enough to trigger
                // stripping. Only the tags are collected; the rules and patterns are not applied.
                if (!technicalDirectories.Contains(directory.Name.ToUpper()))
                {
                    foreach (var tag in directory.Tags)
                    {
                        imageMetadata.MetadataProperties.Add(new MetadataProperty
                        {
                            Directory = directory.Name, // e.g., "EXIF", "GPS", "XMP"
                            Name = tag.Name,  // e.g., "Date/Time"
                            Value = tag.Description // e.g., "2014:06:02 10:43:19"
                        });

                        if (tag.Name.Contains("author", StringComparison.OrdinalIgnoreCase))
                        {
                            documentMetadata.Author.Add(tag.Description);
                        }
                        if (tag.Name.Contains("creator", StringComparison.OrdinalIgnoreCase))
                        {
                            documentMetadata.Author.Add(tag.Description);
                        }
                        if (tag.Name.Contains("artist", StringComparison.OrdinalIgnoreCase))
                        {
                            documentMetadata.Author.Add(tag.Description);
                        }
                        removeMetadata = true;
                    }
                }
            }

            if (removeMetadata)
            {
                ExifToolHelper.StripAllMetadata(fileName, outputPath);
            }
            else
                System.IO.File.Copy(fileName, outputPath, true);
            return 1;
        }
    }
}
