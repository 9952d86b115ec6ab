/*
 * Opens an Excel workbook with Aspose.Cells and runs each built-in document property through
 * PropertyCleaner.CleanProperty under its own setting. Custom properties are then removed either
 * selectively by patterns or all at once, and the workbook is saved to outputPath. Removed names
 * are collected in a ConcurrentBag that is returned together with a fixed count of 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Aspose.Cells;
using Aspose.Cells.Properties;
using MelbeTor.Structures;
using MelbeTor;
using DaltaRo.Helpers;
using DaltaRo.Settings;

namespace DaltaRo.MetadataCleaners
{
    internal class ExcelMetadataCleaner
    {
        /// <summary>
        /// Any exception from loading, cleaning or saving propagates to the caller.
        /// </summary>
        public (int PageCount, ConcurrentBag<string> RemovedFieldsBag) Clean(string filePath, string outputPath, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns)
        {
            var log = new ConcurrentBag<string>();
            try
            {
                using (var workbook = new Aspose.Cells.Workbook(filePath))
                {
                    
                    BuiltInDocumentPropertyCollection properties = workbook.BuiltInDocumentProperties;
                    // Each built-in field is written back only when the cleaned string differs, so
                    // unchanged properties are never reassigned.
                    var cleanedString = PropertyCleaner.CleanProperty("Title", properties.Title, settings.IsCleanTitle, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Title)
                    {
                        properties.Title = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Author", properties.Author, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Author)
                    {
                        properties.Author = cleanedString;
                    }

                    // LastSavedBy is governed by the IsCleanAuthor setting, the same one used for
                    // Author.
                    cleanedString = PropertyCleaner.CleanProperty("LastSavedBy", properties.LastSavedBy, settings.IsCleanAuthor, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.LastSavedBy)
                    {
                        properties.LastSavedBy = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Subject", properties.Subject, settings.IsCleanSubject, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Subject)
                    {
                        properties.Subject = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Keywords", properties.Keywords, settings.IsCleanKeywords, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Keywords)
                    {
                        properties.Keywords = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Category", properties.Category, settings.IsCleanCategory, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Category)
                    {
                        properties.Category = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Comments", properties.Comments, settings.IsCleanComments, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Comments)
                    {
                        properties.Comments = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Company", properties.Company, settings.IsCleanCompany, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Company)
                    {
                        properties.Company = cleanedString;
                    }

                    cleanedString = PropertyCleaner.CleanProperty("Manager", properties.Manager, settings.IsCleanManager, removalPatterns, exclusionPatterns, log);
                    if (cleanedString != properties.Manager)
                    {
                        properties.Manager = cleanedString;
                    }

                    // Only string-valued custom properties are checked, and one is removed only
                    // when cleaning changed it to null or empty. For example, a value cleaned from
                    // "abc" to "" is removed. A partly cleaned value is not written back, so the
                    // property keeps its original text.
                    if (settings.IsCleanCustomProperties == CleaningConditions.CleanConditionallyByRegex)
                    {
                        CustomDocumentPropertyCollection customProperties = workbook.CustomDocumentProperties;
                        // Names are collected first and removed after the loop, so the collection
                        // is not modified while it is being enumerated.
                        var keysToRemove = new List<string>();
                        foreach (DocumentProperty metadataEntry in customProperties)
                        {
                            var val = metadataEntry.Value as string;
                            if (val != null)
                            {
                                cleanedString = PropertyCleaner.CleanProperty(metadataEntry.Name, val, CleaningConditions.CleanConditionallyByRegex, removalPatterns, exclusionPatterns, log);
                                if (cleanedString != val && String.IsNullOrEmpty(cleanedString))
                                {
                                    keysToRemove.Add(metadataEntry.Name);
                                }
                            }
                        }
                        foreach (var key in keysToRemove)
                        {
                            customProperties.Remove(key);
                        }
                    }
                    // Each custom property name is logged before the whole collection is cleared.
                    if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
                    {
                        foreach (DocumentProperty metadataEntry in workbook.CustomDocumentProperties)
                        {
                            log.Add(metadataEntry.Name);
                        }
                        workbook.CustomDocumentProperties.Clear();
                    }

                    
                    workbook.Save(outputPath);


                    // The count is always 1, whatever the workbook contains.
                    return (1, log);
                }
            }
            catch (Exception exc)
            {
                throw;
            }
        }
    }
}
