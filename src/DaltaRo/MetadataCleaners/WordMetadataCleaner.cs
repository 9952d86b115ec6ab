using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DaltaRo.Settings;

namespace DaltaRo.MetadataCleaners
{
    /// <summary>
    /// Cleans word-processing document properties by rule and saves to outputPath. Every exception is
    /// rethrown, and the page count is the one the document stores.
    /// </summary>
    internal class WordMetadataCleaner
    {
        public (int PageCount, ConcurrentBag<string> RemovedFieldsBag) Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            var log = new ConcurrentBag<string>();
            using (var document = new Aspose.Words.Document(filePath))
            {
                OfficePropertiesCleaner.Clean(document.BuiltInDocumentProperties, document.CustomDocumentProperties, settings, removalPatterns, exclusionPatterns, log);
                document.Save(outputPath);
                return (document.PageCount, log);
            }
        }
    }
}
