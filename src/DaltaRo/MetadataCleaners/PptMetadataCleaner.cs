using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DaltaRo.Settings;

namespace DaltaRo.MetadataCleaners
{
    /// <summary>
    /// Cleans presentation properties by rule and saves to outputPath. Every exception is rethrown,
    /// and the page count is the slide count the presentation stores.
    /// </summary>
    internal class PptMetadataCleaner
    {
        public (int PageCount, ConcurrentBag<string> RemovedFieldsBag) Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            var log = new ConcurrentBag<string>();
            using (var presentation = new Aspose.Slides.Presentation(filePath))
            {
                OfficePropertiesCleaner.Clean(presentation.BuiltInDocumentProperties, presentation.CustomDocumentProperties, settings, removalPatterns, exclusionPatterns, log);
                presentation.Save(outputPath);
                return (presentation.SlideCount, log);
            }
        }
    }
}
