/*
 * Opens a PDF with Aspose.Pdf and removes or trims its XMP and Info metadata. Depending on the
 * settings, it then deletes embedded files, removes annotations and links, re-encodes images
 * without EXIF/XMP, optimizes resources, overrides the title and saves to the output path. Clean
 * runs a fixed order: document metadata first, then the per-page steps, then optimization, then
 * the title override, so an overridden title replaces whatever the metadata step kept. Metadata is
 * handled either by RemoveXmpMetadataPartial, which uses patterns and per-field settings, or by
 * RemoveXmpMetadata, which clears everything. Both snapshot the dates, title, language, format and
 * PDF/A and PDF/UA identifiers before removal and write them back afterwards. Removed key names,
 * plus whatever PropertyCleaner.CleanProperty adds, go into a ConcurrentBag that Clean returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Aspose.Pdf;
using MelbeTor.Structures;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Xmp;
using System.Drawing.Imaging;
using System.IO;
using Aspose.Pdf.Optimization;
using Aspose.Imaging;
using Aspose.Imaging.ImageOptions;
using XmpValue = Aspose.Pdf.XmpValue;
using System.Drawing;
using DaltaRo.Helpers;
using MelbeTor;
using DaltaRo.Settings;
using Aspose.Pdf.Annotations;

namespace DaltaRo.MetadataCleaners
{
    internal class AsposeMetadataCleaner
    {
        /// <summary>
        /// Loads inputPdfPath, applies each enabled step and saves to outputFile; any exception
        /// propagates to the caller. The returned tuple holds 0, the log bag and outputFile as
        /// passed in. userFileName is used only as the new title when IsOverrideDocumentTitle is
        /// set. A null imagesToRemove means images are judged by their own metadata, while an empty
        /// list disables image cleaning entirely.
        /// </summary>
        public (int PageCount, ConcurrentBag<string> RemovedFieldsBag, string outputFilename) Clean(string inputPdfPath, string outputFile, string userFileName, bool isCleanPartial, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns, List<PdfImageMetadata> imagesToRemove = null)
        {
            // Only the partial metadata path writes to this bag, so a full clean returns it empty.
            var log = new ConcurrentBag<string>();
            try
            {
                // The using block disposes the document after saving, and also when an exception
                // leaves the block.
                using (var pdfDocument = new Aspose.Pdf.Document(inputPdfPath))
                {
                    // Partial cleaning touches only fields selected by the settings and the
                    // patterns; the full path clears XMP and Info except for a fixed set of dates,
                    // title, language, format and conformance identifiers.
                    if (isCleanPartial)
                    {
                        RemoveXmpMetadataPartial(pdfDocument, settings, removalPatterns, exclusionPatterns, log);
                    }
                    else
                    {
                        RemoveXmpMetadata(pdfDocument);
                    }

                    if (settings.IsRemoveEmbeddedFiles)
                    {
                        // This deletes the document-level embedded file collection; attachment
                        // annotations on pages are handled separately in the page loop below.
                        pdfDocument.EmbeddedFiles.Delete();
                    }

                    // The page loop is skipped when no page-level step applies. For example, if
                    // only IsCleanExifOnImages is set and imagesToRemove is an empty list, no page
                    // is visited.
                    if (settings.IsRemoveEmbeddedFiles || settings.IsRemoveAnnotations || settings.IsDisableHyperlinks || (settings.IsCleanExifOnImages && (imagesToRemove == null || imagesToRemove.Count > 0)))
                    {

                        // Aspose page indexes are 1-based, so the loop runs from 1 to Count
                        // inclusive.
                        for (int pageNumber = 1; pageNumber <= pdfDocument.Pages.Count; pageNumber++)
                        {
                            var page = pdfDocument.Pages[pageNumber];
                            if (settings.IsRemoveEmbeddedFiles)
                            {
                                // On each page the steps run in a fixed order: attachments are
                                // flattened first, then annotations are removed, then links, then
                                // images.
                                RemoveEmbeddedFiles(page);
                            }

                            if (settings.IsRemoveAnnotations)
                            {
                                // RemoveAnnotations spares link and file-attachment annotations
                                // unless their own settings are on, so both flags are passed
                                // through.
                                RemoveAnnotations(page, settings.IsDisableHyperlinks, settings.IsRemoveEmbeddedFiles);
                            }

                            if (settings.IsDisableHyperlinks)
                            {
                                // When IsRemoveAnnotations is also on, links were already deleted
                                // in RemoveAnnotations, so this pass finds none left to delete.
                                DisableHyperlinks(page);
                            }

                            if (settings.IsCleanExifOnImages)
                            {
                                // With a list, only pages that have at least one listed image are
                                // visited. For example, entries for pages 2 and 5 mean only those
                                // two pages are processed.
                                if (imagesToRemove == null || imagesToRemove.Any(p => p.PageNumber == pageNumber))
                                {
                                    // A null list makes CleanImageMetadata inspect every image on
                                    // the page; a list is matched by index and its IsReplaced flags
                                    // are set.
                                    CleanImageMetadata(page, imagesToRemove);
                                }
                            }
                        }
                    }
                    if (settings.IsOptimizeResources)
                    {
                        // Optimize resources
                        try
                        {
                            // Removing unused objects and streams keeps data that the earlier
                            // steps unlinked from being written to the saved file.
                            pdfDocument.OptimizeResources(new OptimizationOptions
                            {
                                RemoveUnusedObjects = true,
                                RemoveUnusedStreams = true
                            });
                        }
                        catch (Exception)
                        {
                            // try again after repair
                            try
                            {
                                // If the first optimization throws, the document is repaired and
                                // optimization is tried once more. A second failure is swallowed,
                                // so the save still happens, just without optimization.
                                pdfDocument.Repair();
                                pdfDocument.OptimizeResources(new OptimizationOptions
                                {
                                    RemoveUnusedObjects = true,
                                    RemoveUnusedStreams = true
                                });
                            }
                            catch (Exception)
                            {
                            } 
                        }
                    }

                    if (settings.IsOverrideDocumentTitle)
                    {
                        // This runs after metadata cleaning, so the user-supplied name replaces
                        // any kept or cleaned title in both Info and XMP.
                        SetDocumentTitle(pdfDocument, userFileName);
                    }


                    // Save the cleaned PDF
                    pdfDocument.Save(outputFile);


                    // The first tuple item is always 0 here.
                    return (0, log, outputFile);
                }
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Writes the same title to the Info dictionary and to XMP dc:title, so both places agree
        /// in the saved file.
        /// </summary>
        private static void SetDocumentTitle(Aspose.Pdf.Document pdfDocument, string title)
        {
            // Set the document title also in the Info dictionary
            pdfDocument.Info.Title = title;

            // Set the document title in the XMP metadata
            try
            {
                // If this assignment throws, the dc prefix is registered with the Dublin Core URI
                // and the write is repeated; a second failure propagates out of Clean.
                pdfDocument.Metadata["dc:title"] = (XmpValue)title;
            }
            catch (Exception)
            {
                pdfDocument.Metadata.RegisterNamespaceUri("dc", "http://purl.org/dc/elements/1.1/");
                pdfDocument.Metadata["dc:title"] = (XmpValue)title;
            }
        }

        /// <summary>
        /// Decides for each image resource on the page whether to strip its metadata, and if so
        /// replaces it with a JPEG re-encoding that has ExifData and XmpData set to null. With a
        /// null list the decision comes from reading the image's own metadata; with a list it comes
        /// from matching the page and image index.
        /// </summary>
        private void CleanImageMetadata(Aspose.Pdf.Page page, List<PdfImageMetadata> imagesToRemove = null)
        {
            var xImages = page.Resources.Images;
            // The image collection is 1-based. i is also the ImageIndex compared against
            // imagesToRemove, so listed indexes must use the same numbering.
            for (var i = 1; i <= xImages.Count; i++)
            {
                var xImage = xImages[i]; // Get the image by index

                PdfImageMetadata imageMetadata = null;
                var removeMetadata = false;

                if (imagesToRemove == null)
                {
                    // Convert XImage to a format where MetadataExtractor can read the data
                    // You have to convert the XImage back to a byte stream
                    using (var graphicStream = new MemoryStream())
                    {
                        try
                        {
                            // If saving as JPEG fails, the image is saved in its default format so
                            // the metadata can still be read.
                            xImage.Save(graphicStream, System.Drawing.Imaging.ImageFormat.Jpeg); // Save as JPEG in order to get la-full metadata
                        }
                        catch (Exception)
                        {
                            xImage.Save(graphicStream);
                        }
                        // Save leaves the stream position at the end, so it is rewound before the
                        // metadata reader starts.
                        graphicStream.Seek(0, SeekOrigin.Begin);

                        // Read metadata using MetadataExtractor
                        var directories = ImageMetadataReader.ReadMetadata(graphicStream);

                        // Check for metadata like EXIF, XMP, IPTC
                        // exclude irrelevant directories related to technical information
                        // directories with relevant metadata will raise the flag to remove all metadata
                        var technicalDirectories = new List<string>{ "JFIF", "HUFFMAN", "JPEG", "FILE TYPE", "ADOBE JPEG" };
                        // Any directory outside the technical list that has at least one tag sets
                        // removeMetadata. The inner break stops after the first tag, and later
                        // directories cannot clear the flag. For example, an image with only JFIF
                        // and Huffman directories is kept, while one EXIF tag causes stripping.
                        foreach (var directory in directories)
                        {
                            if (!technicalDirectories.Contains(directory.Name.ToUpper()))
                            {
                                foreach (var tag in directory.Tags)
                                {
                                    removeMetadata = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Matches on both page number and 1-based index. A matched entry gets
                    // IsReplaced set on the shared object, so whoever holds the list can see which
                    // listed images were rewritten.
                    imageMetadata = imagesToRemove.FirstOrDefault(p => p.PageNumber == page.Number && p.ImageIndex == i);
                    if (imageMetadata != null)
                    {
                        removeMetadata = true;
                        imageMetadata.IsReplaced = true;
                    }
                }
                // Remove EXIF and XMP metadata from the XImage by re-saving the image without metadata
                if (removeMetadata)
                {
                    // The image is saved in its default format, loaded with Aspose.Imaging and
                    // written as JPEG without EXIF and XMP, then swapped in at index i. Every
                    // stripped image therefore ends up stored as JPEG, whatever its original
                    // format.
                    using (var graphicStream = new MemoryStream())
                    {
                        xImage.Save(graphicStream);
                        graphicStream.Position = 0;
                        using (var metaImage = Aspose.Imaging.Image.Load(graphicStream)) //here you need a using as well as Load rightfully returns a IDisposable ;-)
                        {
                            var output = new MemoryStream();
                            //here you force -WRITE- all information. By not specifying the options, a jpeg is written based on the original options (incl metadata)
                            metaImage.Save(output, new JpegOptions { ExifData = null, XmpData = null });

                            //reset stream before reading again
                            output.Seek(0, SeekOrigin.Begin);

                            // replace internal image with this one
                            xImages.Replace(i, output);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Walks the annotations from the last to the first, so deleting the current one does not
        /// shift the indexes still to be visited. For example, with 3 annotations the order is 3,
        /// 2, 1.
        /// </summary>
        private void RemoveAnnotations(Aspose.Pdf.Page page, bool isDisableHyperlinks, bool isRemoveEmbeddedFiles)
        {
            // Annotations (such as hyperlinks, notes, etc.)
            for (int i = page.Annotations.Count; i > 0; i--)
            {
                var annotation = page.Annotations[i];
                // By default every annotation is removed; only link and file-attachment
                // annotations can be spared, by their own flags.
                var isRemove = true;

                if (annotation is Aspose.Pdf.Annotations.LinkAnnotation)
                {
                    if (!isDisableHyperlinks)
                    {
                        isRemove = false;
                    }

                }
                else if (annotation is Aspose.Pdf.Annotations.FileAttachmentAnnotation)
                {
                    if (!isRemoveEmbeddedFiles)
                    {
                        isRemove = false;
                    }
                }

                if (isRemove)
                {
                    try
                    {
                        // flatten the annotation to remove its appearance
                        annotation.Flatten();
                    }
                    catch (Exception)
                    {
                        // continue without flattening
                    }

                    // Delete is tried first and Remove is the fallback. If both throw, the
                    // failures are ignored and the annotation stays on the page.
                    try
                    {
                        // Remove the annotation from the page
                        page.Annotations.Delete(annotation);
                    }
                    catch (Exception)
                    {
                        // continue without deleting
                        try
                        {
                            page.Annotations.Remove(annotation);
                        }
                        catch (Exception ex2)
                        {
                            // continue without removing
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same backward walk as RemoveAnnotations, but here an exception from Flatten or
        /// Delete is not caught and ends Clean.
        /// </summary>
        private void DisableHyperlinks(Aspose.Pdf.Page page)
        {
            // LinkAnnotations (such as hyperlinks)
            for (int i = page.Annotations.Count; i > 0; i--)
            {
                var annotation = page.Annotations[i];
                if (annotation is Aspose.Pdf.Annotations.LinkAnnotation)
                {
                    annotation.Flatten();
                    page.Annotations.Delete(annotation);
                }
            }
        }

        /// <summary>
        /// Runs each standard Info field and the dc:title, dc:creator, dc:description and
        /// dc:subject XMP fields through PropertyCleaner under its own setting. It then removes
        /// custom Info keys if CleanAlways is set, and deletes XMP keys that match no keep-list
        /// entry. Finally it writes back the dates, title, language, format and conformance values
        /// captured at the start.
        /// </summary>
        private void RemoveXmpMetadataPartial(Aspose.Pdf.Document pdfDocument, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns, ConcurrentBag<string> log)
        {
            // save properties to be kept
            var xmpCreateDate = pdfDocument.Metadata["xmp:CreateDate"];
            // These values are captured before anything is removed so they can be restored at the
            // end.
            var xmpModifyDate = pdfDocument.Metadata["xmp:ModifyDate"];
            var dcTitle = pdfDocument.Metadata["dc:title"];
            var dcLanguage = pdfDocument.Metadata["dc:language"];
            var dcFormat = pdfDocument.Metadata["dc:format"];

            // Save info of CreationDate and ModDate
            DateTime infoCreationDate = new DateTime(1900,1,1,0,0,0);
            // If the Info date throws and XMP has no date, 1900-01-01 stays as the value. It is
            // then written to Info and, because XMP had no date, also to xmp:CreateDate after
            // conversion to UTC.
            try
            {
                infoCreationDate = pdfDocument.Info.CreationDate;
            }
            catch (Exception ex)
            {
                // if not present in Info, try to get it from XMP
                if (xmpCreateDate != null)
                {
                    infoCreationDate = xmpCreateDate.ToDateTime();
                }
            }
            DateTime infoModDate = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                infoModDate = pdfDocument.Info.ModDate;
            }
            catch (Exception ex)
            {
                // if not present in Info, try to get it from XMP
                if (xmpModifyDate != null)
                {
                    infoModDate = xmpModifyDate.ToDateTime();
                }
            }

            // Clean Info
            var infoTitle = PropertyCleaner.CleanProperty("Title", pdfDocument.Info.Title, settings.IsCleanTitle, removalPatterns, exclusionPatterns, log);
            if (infoTitle != pdfDocument.Info.Title)
            {
                pdfDocument.Info.Title = infoTitle;
            }
            else
            {
                // When the title is unchanged by cleaning, the Info title is kept, and a missing
                // one is written as an empty string.
                pdfDocument.Info.Title = infoTitle ?? "";
            }
            // The dates are written back explicitly, including the 1900 fallback.
            pdfDocument.Info.CreationDate = infoCreationDate;
            pdfDocument.Info.ModDate = infoModDate;

            // Author, Creator, Subject and Keywords follow the same rule: the Info field is
            // written only when PropertyCleaner returns a different string.
            var infoAuthor = PropertyCleaner.CleanProperty("Author", pdfDocument.Info.Author, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
            if (infoAuthor != pdfDocument.Info.Author)
            {
                pdfDocument.Info.Author = infoAuthor;
            }

            var infoCreator = PropertyCleaner.CleanProperty("Creator", pdfDocument.Info.Creator, settings.IsCleanCreator, removalPatterns, exclusionPatterns, log);
            if (infoCreator != pdfDocument.Info.Creator)
            {
                pdfDocument.Info.Creator = infoCreator;
            }

            var infoSubject = PropertyCleaner.CleanProperty("Subject", pdfDocument.Info.Subject, settings.IsCleanSubject, removalPatterns, exclusionPatterns, log);
            if (infoSubject != pdfDocument.Info.Subject)
            {
                pdfDocument.Info.Subject = infoSubject;
            }

            var infoKeywords = PropertyCleaner.CleanProperty("Keywords", pdfDocument.Info.Keywords, settings.IsCleanKeywords, removalPatterns, exclusionPatterns, log);
            if (infoKeywords != pdfDocument.Info.Keywords)
            {
                pdfDocument.Info.Keywords = infoKeywords;
            }

            // if clean all custom Info properties then keep only standard list
            var listInfoToKeep = new List<string>
            {
                "Author",
                "Creator",
                "Subject",
                "Keywords",
                "Title",
                "CreationDate",
                "ModDate",
                "Producer",
                "Title",
                "Trapped",
                "PDFVersion",
                "SourceModified"
            };
            // Company stays in Info only under DoNotClean; otherwise it is treated as a custom key
            // and dropped when custom cleaning is CleanAlways.
            if (settings.IsCleanCompany == CleaningConditions.DoNotClean)
            {
                listInfoToKeep.Add("Company");
            }
            // Only CleanAlways removes custom Info keys; any other condition leaves them alone.
            if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
            {
                // Keys are compared by exact, case-insensitive equality. Any other key, for
                // example a custom "Department", is removed and its name logged, unless its value
                // is null.
                var keysToRemove = pdfDocument.Info.Keys.Where(key => !listInfoToKeep.Any(p => key.Equals(p, StringComparison.OrdinalIgnoreCase))).ToList();
                foreach (string key in keysToRemove)
                {
                    if (pdfDocument.Info[key] != null)
                    {
                        pdfDocument.Info.Remove(key);
                        log.Add(key);
                    }
                }
            }

            // Standard XMP properties to keep
            var pdfaidConformance = pdfDocument.Metadata["pdfaid:conformance"];
            var pdfuaidPart = pdfDocument.Metadata["pdfuaid:part"];
            var pdfaidPart = pdfDocument.Metadata["pdfaid:part"];
            // Entries are matched as case-insensitive substrings of XMP keys (see the filter
            // below). So "Date" keeps any key containing "date", such as xmp:CreateDate, and
            // "Producer" keeps any key containing "producer".
            var listToKeep = new List<string>
            {
                "language",
                "dc:format",
                "Date",
                "ModifyDate",
                "pdfuaid:part",
                "pdfaid:part",
                "pdfaid:conformance",
                "DocumentID",
                "InstanceID",
                "OriginalDocumentID",
                "WebStatement",
                "Producer",
                "Trapped",
                "PDFVersion",
                "SourceModified",
                "Taal"
            };

            // Clean XMP specific properties before deletion
            var cleanedTitle = PropertyCleaner.CleanProperty("dc:title", pdfDocument.Metadata["dc:title"]?.ToString(), settings.IsCleanTitle, removalPatterns, exclusionPatterns, log);
            if (cleanedTitle == pdfDocument.Metadata["dc:title"]?.ToString())
            {
                listToKeep.Add("dc:title");
            }

            var cleanedCreator = PropertyCleaner.CleanProperty("dc:creator", pdfDocument.Metadata["dc:creator"]?.ToString(), settings.IsCleanCreator, removalPatterns, exclusionPatterns, log);
            if (cleanedCreator == pdfDocument.Metadata["dc:creator"]?.ToString())
            {
                listToKeep.Add("dc:creator");
            }

            var cleanedDescription = PropertyCleaner.CleanProperty("dc:description", pdfDocument.Metadata["dc:description"]?.ToString(), settings.IsCleanDescription, removalPatterns, exclusionPatterns, log);
            if (cleanedDescription == pdfDocument.Metadata["dc:description"]?.ToString())
            {
                listToKeep.Add("dc:description");
            }

            var cleanedSubject = PropertyCleaner.CleanProperty("dc:subject", pdfDocument.Metadata["dc:subject"]?.ToString(), settings.IsCleanSubject, removalPatterns, exclusionPatterns, log);
            if (cleanedSubject == pdfDocument.Metadata["dc:subject"]?.ToString())
            {
                listToKeep.Add("dc:subject");
            }

            // XMP
            var keysToRemoveXmp = pdfDocument.Metadata.Keys.Where(key => !listToKeep.Any(p => key.Contains(p, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (string key in keysToRemoveXmp)
            {
                if (key.Contains("language", StringComparison.OrdinalIgnoreCase))
                {
                    listToKeep.Add(key);
                }
                else
                {
                    // Only keys with a non-null value are removed and logged.
                    if (pdfDocument.Metadata[key] != null)
                    {
                        pdfDocument.Metadata.Remove(key);
                        log.Add(key);
                    }
                }
            }

            // Add them back to XMP metadata
            if (xmpCreateDate != null)
            {
                // The captured XMP date is restored as it was. If XMP had none, the Info date is
                // converted to UTC and formatted, as in the else branch.
                pdfDocument.Metadata["xmp:CreateDate"] = xmpCreateDate;
            }
            else
            {
                // When XMP had no date, the Info date is converted to UTC and written in the
                // "yyyy-MM-ddTHH:mm:ssZ" pattern.
                pdfDocument.Metadata["xmp:CreateDate"] = (XmpValue)infoCreationDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            if (xmpModifyDate != null)
            {
                pdfDocument.Metadata["xmp:ModifyDate"] = xmpModifyDate;
            }
            else
            {
                pdfDocument.Metadata["xmp:ModifyDate"] = (XmpValue)infoModDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }

            // The original dc:title is restored only when cleaning left it unchanged.
            if (dcTitle != null && cleanedTitle == dcTitle.ToString())
            {
                pdfDocument.Metadata["dc:title"] = dcTitle;
            }
            // These keys also match keep-list entries, so each assignment writes back the value
            // read at the start.
            if (dcLanguage != null)
            {
                pdfDocument.Metadata["dc:language"] = dcLanguage;
            }
            if (dcFormat != null)
            {
                pdfDocument.Metadata["dc:format"] = dcFormat;
            }
            if (pdfaidConformance != null)
            {
                pdfDocument.Metadata["pdfaid:conformance"] = pdfaidConformance;
            }
            if (pdfaidPart != null)
            {
                pdfDocument.Metadata["pdfaid:part"] = pdfaidPart;
            }
            if (pdfuaidPart != null)
            {
                pdfDocument.Metadata["pdfuaid:part"] = pdfuaidPart;
            }
        }

        /// <summary>
        /// Clears the Info dictionary and all XMP metadata. It keeps only the creation and
        /// modification dates, the title, dc:language, dc:format and the PDF/A and PDF/UA
        /// identifiers, each restored only if it existed before.
        /// </summary>
        private void RemoveXmpMetadata(Aspose.Pdf.Document pdfDocument)
        {
            // save metadata that we want to keep
            var xmpCreateDate = pdfDocument.Metadata["xmp:CreateDate"];
            var xmpModifyDate = pdfDocument.Metadata["xmp:ModifyDate"];
            var dcTitle = pdfDocument.Metadata["dc:title"];
            var dcLanguage = pdfDocument.Metadata["dc:language"];
            var dcFormat = pdfDocument.Metadata["dc:format"];

            // Save info of CreationDate and ModDate
            DateTime infoCreationDate = default(DateTime);
            try
            {
                infoCreationDate = pdfDocument.Info.CreationDate;
            }
            catch (Exception ex)
            {
                if (xmpCreateDate != null)
                {
                    infoCreationDate = xmpCreateDate.ToDateTime();
                }
            }
            DateTime infoModDate = default(DateTime);
            try
            {
                infoModDate = pdfDocument.Info.ModDate;
            }
            catch (Exception ex)
            {
                if (xmpModifyDate != null)
                {
                    infoModDate = xmpModifyDate.ToDateTime();
                }
            }

            // Info metadata cannot be all removed, it is required for stability (default values can be used)
            pdfDocument.Info.Clear();
            // The Info title is taken from the XMP dc:title text, not from the old Info title, and
            // is an empty string when XMP has none.
            pdfDocument.Info.Title = dcTitle?.ToString() ?? "";
            pdfDocument.Info.CreationDate = infoCreationDate;
            pdfDocument.Info.ModDate = infoModDate;
            pdfDocument.Info.Creator = "";
            pdfDocument.Info.Producer = "";

            // Standard XMP properties to keep
            var pdfaidConformance = pdfDocument.Metadata["pdfaid:conformance"];
            var pdfuaidPart = pdfDocument.Metadata["pdfuaid:part"];
            var pdfaidPart = pdfDocument.Metadata["pdfaid:part"];


            // Remove all XMP metadata
            pdfDocument.Metadata.Clear();

            // Add them back to XMP metadata
            if (xmpCreateDate != null)
            {
                pdfDocument.Metadata["xmp:CreateDate"] = xmpCreateDate;
            }
            else
            {
                pdfDocument.Metadata["xmp:CreateDate"] = (XmpValue)infoCreationDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            if (xmpModifyDate != null)
            {
                pdfDocument.Metadata["xmp:ModifyDate"] = xmpModifyDate;
            }
            else
            {
                pdfDocument.Metadata["xmp:ModifyDate"] = (XmpValue)infoModDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            if (dcTitle != null)
            {
                pdfDocument.Metadata["dc:title"] = dcTitle;
            }
            if (dcLanguage != null)
            {
                pdfDocument.Metadata["dc:language"] = dcLanguage;
            }
            if (dcFormat != null)
            {
                pdfDocument.Metadata["dc:format"] = dcFormat;
            }
            if (pdfaidConformance != null)
            {
                pdfDocument.Metadata["pdfaid:conformance"] = pdfaidConformance;
            }
            if (pdfaidPart != null)
            {
                pdfDocument.Metadata["pdfaid:part"] = pdfaidPart;
            }
            if (pdfuaidPart != null)
            {
                pdfDocument.Metadata["pdfuaid:part"] = pdfuaidPart;
            }

            // Remove all Info metadata apart from CreationDate / ModDate / Title
            var keysToRemove = pdfDocument.Info.Keys.Where(key => (!key.Equals("CreationDate", StringComparison.OrdinalIgnoreCase)
                                                                   && !key.Equals("ModDate", StringComparison.OrdinalIgnoreCase)
                                                                   && !key.Equals("Title", StringComparison.OrdinalIgnoreCase)
                                                                   )).ToList();
            // Creator and Producer, set to empty strings above, are among the keys nulled here,
            // leaving only CreationDate, ModDate and Title.
            foreach (string key in keysToRemove)
            {
                pdfDocument.Info[key] = null;
            }
        }


        /// <summary>
        /// Walks the annotations backwards and calls Flatten on each file attachment. When
        /// IsRemoveAnnotations and IsRemoveEmbeddedFiles are both on, RemoveAnnotations later
        /// deletes these annotations.
        /// </summary>
        private void RemoveEmbeddedFiles(Aspose.Pdf.Page page)
        {
            for (int i = page.Annotations.Count; i > 0; i--)
            {
                var annotation = page.Annotations[i];
                if (annotation is Aspose.Pdf.Annotations.FileAttachmentAnnotation)
                {
                    annotation.Flatten();
                }
            }
        }
    }
}
