/*
 * Builds everything a test needs to run the cleaner without a host. Settings gives every clean
 * condition one shared value and every page-level switch one shared bool. Document wraps one path
 * in a WorkflowDocument with one media and empty metadata. Run puts the documents into a new
 * DocumentProcess and calls MetadataCleaner.Execute with the chosen error handling. Clean is Run
 * for a single document and returns it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CECommon.Interfaces;
using CECommon.Structures;
using DaltaRo.Settings;
using ValriNorExtraction.Settings;

namespace DaltaRo.Tests
{
    /// <summary>
    /// Does the host's part for the tests: settings, one document a file, and a run of the activity.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The defaults are full cleaning, every field CleanAlways and every switch on. Timeout 120
        /// makes Validate return nothing, and ProducerAlt "Cleaner" is the value the PDF tests
        /// expect at the start of /Producer.
        /// </summary>
        public static MetadataCleaningSettings Settings(MetadataCleaningTypes type = MetadataCleaningTypes.FullCleaning, CleaningConditions condition = CleaningConditions.CleanAlways, bool switches = true)
        {
            return new MetadataCleaningSettings
            {
                Name = "Test",
                MetadataCleaningType = type,
                Timeout = 120,
                IsCleanAuthor = condition, IsCleanCreator = condition, IsCleanTitle = condition, IsCleanDescription = condition,
                IsCleanSubject = condition, IsCleanCustomProperties = condition, IsCleanKeywords = condition, IsCleanComments = condition,
                IsCleanCompany = condition, IsCleanManager = condition, IsCleanCategory = condition,
                IsCleanExifOnImages = switches, IsRemoveEmbeddedFiles = switches, IsRemoveAnnotations = switches,
                IsDisableHyperlinks = switches, IsOverrideDocumentTitle = switches, IsOptimizeResources = switches,
                ProducerAlt = "Cleaner"
            };
        }

        /// <summary>
        /// Writes one pattern per line and registers the file globally as a Dictionary whose
        /// connection string is its path. This lets settings point RemovalDictionary or
        /// ExclusionsDictionary at it.
        /// </summary>
        public static Dictionary WordList(string folder, string name, params string[] lines)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            var dictionary = new Dictionary { ConnectionString = path };
            DatabasesCollection.AddItemGlobal(dictionary, true);
            return dictionary;
        }

        public static WorkflowDocument Document(string path, int id = 1)
        {
            // id becomes DocumentIdExternalInt, which DatabaseTests matches against
            // DocumentFiles.Id.
            var document = new WorkflowDocument { DocumentIdExternalInt = id, UserFileName = Path.GetFileName(path) };
            // The metadata starts empty so that a test can add Images or set it to null before
            // running.
            document.Media.Add(new DocumentMedia { FileName = path, Metadata = new DocumentMetadata() });
            return document;
        }

        public static DocumentProcess Run(MetadataCleaningSettings settings, bool ignoreErrors, params WorkflowDocument[] documents)
        {
            var process = new DocumentProcess();
            // When false, a failing document surfaces from Execute as an AggregateException (see
            // ActivityTests).
            process.ISelectedWorkflow.IgnoreErrorDocuments = ignoreErrors;
            process.Documents.AddRange(documents);
            new MetadataCleaner(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(process, settings, null);
            return process;
        }

        public static WorkflowDocument Clean(string path, MetadataCleaningSettings settings)
        {
            // Single throws unless the run leaves exactly one document.
            return Run(settings, false, Document(path)).Documents.Single();
        }
    }
}
