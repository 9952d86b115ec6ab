/*
 * Removes metadata from a batch of exported documents in parallel and can record the results in a
 * SQL Server database. Execute loads the removal and exclusion pattern lists once, then runs
 * CleanDocument for each document under a timeout and memory monitor. CleanDocument picks a
 * format-specific cleaner by file extension. PDFs go through CleanPdfDocument, which retries
 * without optimization on out-of-memory, and then PerformPdfCleaning, which chains a Foxit
 * pre-clean, an Aspose pass and a final Foxit pass. After the parallel loop, Execute writes
 * database rows and updates license counters one document at a time, on a single thread.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CECommon.Structures;
using MelbeTor.Structures;
using CECommon;
using CECommon.Interfaces;
using System.Runtime;
using System.Collections.Concurrent;
using DaltaRo.MetadataCleaners;
using CECommon.Helpers;
using Brateria.Metadata;
using Brateria.Metadata.DbContexts;
using Brateria.Metadata.Entities;
using Microsoft.EntityFrameworkCore;
using DaltaRo.Settings;

namespace DaltaRo
{
    /// <summary>
    /// Per-run state is held in fields set by Execute and read by every parallel worker, so one
    /// instance serves one Execute call at a time.
    /// </summary>
    public class MetadataCleaner : CECommon.Interfaces.IActivity, IDisposable
    {
        /// <summary>
        /// Sink for the Inform and Warning messages reported by every stage, including calls from
        /// parallel workers.
        /// </summary>
        IProgress<ProgressMessage> progress;
        int processId;
        CancellationToken ct;

        /// <summary>
        /// Non-blank lines of the removal dictionary file, handed unchanged to every format
        /// cleaner; empty when no dictionary is configured.
        /// </summary>
        private List<string> _removalPatterns;
        private List<string> _exclusionPatterns;
        /// <summary>
        /// Shared by all parallel workers, so per-document changes must be made on a copy, as
        /// CleanPdfDocument does.
        /// </summary>
        private MetadataCleaningSettings _settings; // kept in sync with the param passed to Execute

        public MetadataCleaner(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Returns true once every document has been handled; a document failure that is not
        /// tolerated is rethrown and escapes the method instead.
        /// </summary>
        public bool Execute(CECommon.Interfaces.IDocumentProcess docProcess, CECommon.Settings.SettingsProfile baseSettings, CECommon.Interfaces.IFieldPopulator pop)
        {
            // A profile of any other type becomes null here and fails on the next settings access.
            _settings = baseSettings as MetadataCleaningSettings;

            bool isLicenseCountEnabled = docProcess.LicenseCount == 0;

            // A configured value of zero or less maps to -1, which Parallel.ForEach treats as no
            // limit; for example, 0 becomes -1 and 4 stays 4.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = _settings.MaxDegreeOfParallelism <= 0 ? -1 : _settings.MaxDegreeOfParallelism
            };

            var gcInfo = GC.GetGCMemoryInfo();
            long totalAvailable = gcInfo.TotalAvailableMemoryBytes;
            // Half of the memory the GC reports as available; for example, 16 GB available gives
            // an 8 GB cap for each monitored document task.
            long allowedMemoryLimit = (long)(0.5 * totalAvailable);

            _removalPatterns = new List<string>();
            _exclusionPatterns = new List<string>();
            // The dictionary's ConnectionString is used as a file path; blank and whitespace-only
            // lines are dropped, so an empty file yields no patterns.
            if(_settings.RemovalDictionary != null)
                _removalPatterns = File.ReadAllLines(_settings.RemovalDictionary.ConnectionString).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (_settings.ExclusionsDictionary != null)
                _exclusionPatterns = File.ReadAllLines(_settings.ExclusionsDictionary.ConnectionString).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

            // Each worker blocks on its own monitored task, so at most MaxDegreeOfParallelism
            // documents are cleaned at once.
            Parallel.ForEach(docProcess.CurrentExportDocuments, parallelOptions, doc =>
            {
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, which lets the typed catch blocks below match.
                try
                {
                    // Await the task with monitoring:
                    TaskRunner.RunWithMonitoringAsync(
                        (token) =>
                        {
                            // Documents exported for anonymisation are left untouched, and their
                            // file name and hash are not changed.
                            if (doc.Media[0].RecognitionExportType == RecognitionExportTypes.AnonymiseDocument)
                            {
                                progress.Report(new ProgressMessage("Skipping metadata cleaning for anonymize export: " + doc.Media[0].FileName, processId, ProgressTypes.Inform));
                                return Task.CompletedTask;
                            }

                            // CleanDocument moves FileName to the cleaned copy, so the original
                            // path is saved here to restore it if nothing changed.
                            string backupFileName = doc.Media[0].FileName;

                            // Proceed with metadata cleaning
                            progress.Report(new ProgressMessage("Cleaning metadata : " + doc.Media[0].FileName, processId, ProgressTypes.Inform));

                            CleanDocument(doc);

                            if (doc.Media[0].Metadata != null)
                            {
                                // When no cleaning changed the document, FileName points back at
                                // the original input instead of the cleaned copy.
                                if (doc.Media[0].Metadata.IsDocumentChanged == false)
                                    doc.Media[0].FileName = backupFileName;

                                // compute hash out post-clean
                                doc.Media[0].Metadata.HashOut = HashHelper.ComputeSha256String(doc.Media[0].FileName);
                            }

                            return Task.CompletedTask;
                        },
                        TimeSpan.FromSeconds(_settings.Timeout), // Timeout
                        allowedMemoryLimit,
                        500).GetAwaiter().GetResult();
                }
                catch (TimeoutException ex)
                {
                    // The error is absorbed only when the workflow ignores error documents and at
                    // least one other export document exists; otherwise it is rethrown, and
                    // Parallel.ForEach surfaces it wrapped in an AggregateException.
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = "Timeout: " + ex.Message;

                        progress.Report(new ProgressMessage("Timeout checking file: " + doc.Media[0].FileName + " : " + ex.Message, processId, ProgressTypes.Warning));
                    }
                    else
                        throw;
                }
                catch (OutOfMemoryException ex)
                {
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = "Memory limit exceeded: " + ex.Message;

                        progress.Report(new ProgressMessage("Memory exceeded checking file: " + doc.Media[0].FileName + " : " + ex.Message, processId, ProgressTypes.Warning));
                        Environment.FailFast("Service terminated by exceeding memory limit.");
                    }
                    else
                        throw;
                }
                catch (Exception ex)
                {
                    // Catches everything not matched above, including the unsupported-file-type
                    // exception from CleanDocument; the document is then marked Error with the
                    // exception message as its note.
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = ex.Message;

                        progress.Report(new ProgressMessage("Error cleaning metadata : " + doc.Media[0].FileName + " : " + ex.Message, processId, ProgressTypes.Warning));
                    }
                    else
                        throw;
                }
            });

            // Runs only after the parallel loop has finished; successful and error documents are
            // written in two separate calls, each with its own SaveChanges.
            if (_settings.IsExportToDatabase)
            {
                ExportMetadataToDatabase(docProcess.CurrentExportDocuments.ToList(), false);
                ExportMetadataToDatabase(docProcess.AllExportDocumentsError.ToList(), true);
            }

            // Runs sequentially after cleaning, so the counter increments on docProcess are never
            // made concurrently.
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                // Documents with no page count, such as skipped anonymisation exports, add nothing
                // to the license counters.
                if (doc.Media[0].PageCount > 0)
                    UpdateLicenseCounters(docProcess, isLicenseCountEnabled, doc.Media[0].PageCount);
            }

            return true;
        }

        /// <summary>
        /// With isError set, rows are marked Error and store the document's state note; otherwise
        /// they are marked Complete with cleaning results. All changes are saved together in one
        /// SaveChanges call.
        /// </summary>
        private void ExportMetadataToDatabase(List<WorkflowDocument> workflowDocuments, bool isError)
        {

            try
            {
                var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
                optionsBuilder.UseSqlServer(_settings.Database.ConnectionString);

                using var context = new SqlDbContext(optionsBuilder.Options);

                // We'll gather all external document ids and look up by them
                var docsIds = workflowDocuments.Select(d => d.DocumentIdExternalInt).ToList();
                // Contains on the id list is translated to a SQL IN query; documents with no
                // matching DocumentFiles row are skipped without error.
                var existingDocs = context.DocumentFiles.Where(f => docsIds.Contains(f.Id)).ToList();

                foreach (var file in existingDocs)
                {
                    var doc = workflowDocuments.First(d=> d.DocumentIdExternalInt == file.Id);
                    var meta = doc?.Media[0].Metadata;

                    // Update Document fields
                    if (isError)
                    {
                        file.Status = DocumentStatus.Error;
                        file.IsMetadataCleaned = false;
                        file.IsImagesCleaned = false;
                        file.MetadataCleanedNote = doc.DocumentState.Note; // Error note
                    }
                    else
                    {
                        file.Status = DocumentStatus.Complete;
                        file.IsMetadataCleaned = true;
                        // True when at least one image in the metadata was replaced; false when
                        // there is no metadata.
                        file.IsImagesCleaned = meta?.Images.Any(p=> p.IsReplaced) ?? false;
                        file.MetadataCleanedNote = "";
                        // Duplicates are removed before joining; for example, Author, Author and
                        // Title give "Author; Title".
                        file.RemovedFields = string.Join("; ", meta?.RemovedFields.Distinct() ?? Enumerable.Empty<string>());
                    }

                    // We also need to store the hash-out
                    if (meta != null)
                    {
                        file.HashOut = meta.HashOut;
                        // Images replaced
                        foreach (var image in meta.Images.Where(p => p.IsReplaced))
                        {
                            // Matches the stored image by file id, page number and image index; a
                            // replaced image with no matching row is ignored.
                            var docImage = context.DocumentImages.FirstOrDefault(i => i.DocumentFileId == file.Id && i.PageNumber == image.PageNumber && i.ImageIndex == image.ImageIndex);
                            if (docImage != null)
                            {
                                docImage.IsReplaced = true;
                            }
                        }
                    }
                }

                context.SaveChanges();
            }
            catch (Exception ex)
            {
                // The message includes the inner exception, where EF Core usually puts the SQL
                // error; the exception is then rethrown to Execute.
                progress.Report(new CECommon.Structures.ProgressMessage($"Error saving metadata to database: {ex.Message} : {ex.InnerException}", processId, ProgressTypes.Warning));
                throw;
            }

        }

        /// <summary>
        /// Nothing changes unless isLicenseCountEnabled is true; each document adds one to
        /// LicenseCount and its pages to PageCount.
        /// </summary>
        private void UpdateLicenseCounters(IDocumentProcess docProcess, bool isLicenseCountEnabled, int pageCount)
        {
            if (isLicenseCountEnabled)
            {
                docProcess.LicenseCount++;
                docProcess.PageCount += pageCount;
                // Page-level options bill every page, so 5 pages add 5 to PageLicenseCount; with
                // none of the four options set, the document adds 1.
                if (_settings.IsCleanExifOnImages || _settings.IsRemoveEmbeddedFiles || _settings.IsRemoveAnnotations || _settings.IsDisableHyperlinks)
                    docProcess.PageLicenseCount = docProcess.PageLicenseCount + pageCount;
                else
                    docProcess.PageLicenseCount++;
            }
        }

        /// <summary>
        /// Writes the cleaned copy next to the input, fills in the page count and metadata results,
        /// and moves FileName to the copy only when the cleaner returns without an exception.
        /// </summary>
        private void CleanDocument(CECommon.Structures.WorkflowDocument doc)
        {
            try
            {
                string fileName = doc.Media[0].FileName;

                if(doc.Media[0].Metadata != null)
                    ValidateMetadataClean(doc.Media[0].Metadata);

                // Images to clean come from the document metadata
                var imagesToClean = doc.Media[0].Metadata?.Images;

                // The extension is lowercased, so ".PDF" and ".Docx" reach the same cases as their
                // lowercase forms.
                string ext = Path.GetExtension(fileName).ToLower();
                // The original extension is appended again so cleaners can detect the format; for
                // example, "a.docx" becomes "a.docx_ano.docx".
                string newFileName = fileName + "_ano" + Path.GetExtension(fileName);

                switch (ext)
                {
                    case ".pdf":
                        CleanPdfDocument(doc, fileName, newFileName, imagesToClean);
                        break;

                    case ".rtf":
                    case ".doc":
                    case ".odt":
                    case ".docx":
                        var wordCleaner = new WordMetadataCleaner();
                        var wordCleanerResult = wordCleaner.Clean(fileName, newFileName,_settings, _removalPatterns, _exclusionPatterns);
                        doc.Media[0].PageCount = wordCleanerResult.PageCount;

                        if(doc.Media[0].Metadata != null)
                        {
                            doc.Media[0].Metadata.RemovedFields = wordCleanerResult.RemovedFieldsBag.ToList();
                            // For Word-type files, the document counts as changed only if the
                            // cleaner reported at least one removed field.
                            doc.Media[0].Metadata.IsDocumentChanged = wordCleanerResult.RemovedFieldsBag.Any();
                        }
                        break;

                    case ".ods":
                    case ".xls":
                    case ".csv":
                    case ".xlsx":
                        var xlsCleaner = new ExcelMetadataCleaner();
                        var xlsCleanerResult = xlsCleaner.Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);
                        doc.Media[0].PageCount = xlsCleanerResult.PageCount;

                        if (doc.Media[0].Metadata != null)
                        {
                            doc.Media[0].Metadata.RemovedFields = xlsCleanerResult.RemovedFieldsBag.ToList();
                            doc.Media[0].Metadata.IsDocumentChanged = xlsCleanerResult.RemovedFieldsBag.Any();
                        }
                        break;

                    case ".ppt":
                    case ".odp":
                    case ".pptx":
                        var pptCleaner = new PptMetadataCleaner();
                        var pptCleanerResult = pptCleaner.Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);
                        doc.Media[0].PageCount = pptCleanerResult.PageCount;

                        if (doc.Media[0].Metadata != null)
                        {
                            doc.Media[0].Metadata.RemovedFields = pptCleanerResult.RemovedFieldsBag.ToList();
                            doc.Media[0].Metadata.IsDocumentChanged = pptCleanerResult.RemovedFieldsBag.Any();
                        }
                        break;

                    case ".png":
                    case ".bmp":
                    case ".gif":
                    case ".ico":
                    case ".jpg":
                    case ".tif":
                    case ".jpeg":
                    case ".tiff":
                        var imgCleaner = new ImageMetadataCleaner();
                        // For images, the cleaner's return value is used directly as the page
                        // count.
                        doc.Media[0].PageCount = imgCleaner.Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);

                        if (doc.Media[0].Metadata != null)
                        {
                            // Image files are always marked changed, whether or not any field was
                            // removed.
                            doc.Media[0].Metadata.IsDocumentChanged = true;
                        }
                        break;

                    default:
                        // This exception is handled by Execute's general catch, which marks the
                        // document Error or rethrows it.
                        throw new Exception("Unsupported file type: " + ext);
                }

                doc.Media[0].FileName = newFileName;

                progress.Report(new CECommon.Structures.ProgressMessage("Finished cleaning metadata : " + doc.Media[0].FileName, processId, ProgressTypes.Inform));
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void CleanPdfDocument(WorkflowDocument doc, string fileName, string newFileName, List<PdfImageMetadata> imagesToClean)
        {
            // Set only when the second, unoptimized pass succeeds, so the success message below is
            // reported only for retried documents.
            var usedUnoptimizedFallback = false;

            try
            {
                PerformPdfCleaning(doc, fileName, newFileName, imagesToClean, _settings);
            }
            catch (OutOfMemoryException oomEx)
            {
                // PDF rewrite/optimization paths can exceed the managed-memory cap
                // on large files. Retry once with optimization disabled; only the
                // optimization is lost.
                progress.Report(new CECommon.Structures.ProgressMessage(
                    "OutOfMemoryException during PDF cleaning, retrying without optimization: " + fileName,
                    processId, ProgressTypes.Inform));

                // Cloning keeps the change of IsOptimizeResources to this document; the shared
                // _settings is still read by other parallel workers.
                var fallbackSettings = ObjectCopier.Clone(_settings);
                fallbackSettings.IsOptimizeResources = false;

                try
                {
                    // Cleanup the disposable copy from the failed optimized pass, if it still exists.
                    if (File.Exists(fileName + "_")) File.Delete(fileName + "_");

                    // Only one retry is made; an exception other than OutOfMemoryException from
                    // this call goes straight to the caller.
                    PerformPdfCleaning(doc, fileName, newFileName, imagesToClean, fallbackSettings);
                    usedUnoptimizedFallback = true;
                }
                catch (OutOfMemoryException)
                {
                    // Fallback also failed — surface the original OOM to the caller.
                    throw oomEx;
                }
            }

            if (usedUnoptimizedFallback)
            {
                progress.Report(new CECommon.Structures.ProgressMessage(
                    "Successfully cleaned PDF without optimization: " + fileName,
                    processId, ProgressTypes.Inform));
            }
        }

        /// <summary>
        /// Uses three files: the optional Foxit pre-clean output, the Aspose output at fileName +
        /// "_", and the final newFileName. For example, "/in/r.pdf" uses
        /// "/in/r_foxit_preclean.pdf", "/in/r.pdf_" and "/in/r.pdf_ano.pdf".
        /// </summary>
        private void PerformPdfCleaning(WorkflowDocument doc, string fileName, string newFileName, List<PdfImageMetadata> imagesToClean, MetadataCleaningSettings settings)
        {
            var asposeCleaner = new AsposeMetadataCleaner();
            var foxitCleaner = new Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners.FoxitMetadataCleaner();

            // Input PDF for the cleaner chain. When a Foxit pre-clean is needed
            // (DisableHyperlinks / RemoveAnnotations / RemoveEmbeddedFiles), it writes
            // to a per-document temp file that then feeds the Aspose step.
            string asposeInputFile = fileName;
            string foxitPreCleanTarget = null; // non-null only when we created one
            try
            {
                // These three options need the Foxit pre-pass before Aspose; without any of them,
                // Aspose reads the original file directly.
                if (settings.IsDisableHyperlinks || settings.IsRemoveAnnotations || settings.IsRemoveEmbeddedFiles)
                {
                    foxitPreCleanTarget = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        Path.GetFileNameWithoutExtension(fileName) + "_foxit_preclean" + Path.GetExtension(fileName));
                    foxitCleaner.PrepareForAsposeCleaning(fileName, foxitPreCleanTarget, settings);
                    asposeInputFile = foxitPreCleanTarget;
                }

                var asposeResult = asposeCleaner.Clean(
                    asposeInputFile,
                    fileName + "_",
                    doc.UserFileName,
                    settings.MetadataCleaningType == MetadataCleaningTypes.PartialCleaning,
                    settings, _removalPatterns, _exclusionPatterns, imagesToClean);
                // This page count is replaced by the value returned from the final Foxit pass.
                doc.Media[0].PageCount = asposeResult.PageCount;

                // The final pass gets Aspose's RemovedFieldsBag, so it can use the fields the
                // Aspose pass removed.
                doc.Media[0].PageCount = foxitCleaner.Clean(
                    fileName + "_", newFileName, settings,
                    _removalPatterns, _exclusionPatterns,
                    asposeResult.RemovedFieldsBag);

                if (doc.Media[0].Metadata != null)
                {
                    doc.Media[0].Metadata.RemovedFields = asposeResult.RemovedFieldsBag.ToList();
                    // Any of these rewrite options counts as a change even when no metadata field
                    // was removed, so the cleaned copy is kept.
                    doc.Media[0].Metadata.IsDocumentChanged =
                        asposeResult.RemovedFieldsBag.Any() ||
                        !string.IsNullOrWhiteSpace(settings.ProducerAlt) ||
                        settings.IsRemoveAnnotations ||
                        settings.IsRemoveEmbeddedFiles ||
                        settings.IsDisableHyperlinks ||
                        settings.IsOptimizeResources ||
                        settings.IsOverrideDocumentTitle;

                    if (doc.Media[0].Metadata.IsDocumentChanged == false)
                    {
                        // If nothing else changed the document, replacing at least one image is
                        // enough to mark it changed.
                        doc.Media[0].Metadata.IsDocumentChanged =
                            (settings.IsCleanExifOnImages && doc.Media[0].Metadata == null) ||
                            doc.Media[0].Metadata.Images.Any(p => p.IsReplaced);
                    }
                }
            }
            finally
            {
                // Remove the intermediate copy and the Foxit pre-clean output,
                // also when the chain throws partway through.
                if (File.Exists(fileName + "_"))
                    File.Delete(fileName + "_");
                // The pre-clean file is deleted only when this call created it, so the original
                // input is never removed.
                if (!string.IsNullOrWhiteSpace(foxitPreCleanTarget) && File.Exists(foxitPreCleanTarget))
                    File.Delete(foxitPreCleanTarget);
            }
        }

        private bool ValidateMetadataClean(CECommon.Structures.DocumentMetadata metadata)
        {
            return true;
        }

        public void Dispose()
        {
        }
    }
}
