/*
 * Runs nine built-in properties through PropertyCleaner.CleanProperty, each under its own setting,
 * and writes each result back. It then treats the custom properties as a group, according to
 * IsCleanCustomProperties. The names of changed or removed properties go into the log the caller
 * passes in, which the Word and presentation cleaners return as their removed fields. Author and
 * LastSavedBy both follow IsCleanAuthor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Aspose.Cells.Properties;
using DaltaRo.Helpers;
using DaltaRo.Settings;

namespace DaltaRo.MetadataCleaners
{
    /// <summary>
    /// The property rules that WordMetadataCleaner and PptMetadataCleaner share, the same as
    /// ExcelMetadataCleaner's.
    /// </summary>
    internal static class OfficePropertiesCleaner
    {
        public static void Clean(BuiltInDocumentPropertyCollection properties, CustomDocumentPropertyCollection customProperties, MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns, ConcurrentBag<string> log)
        {
            // This local function fixes the pattern lists and the log, so each property line only
            // supplies its name, value and condition.
            string Clean(string name, string value, CleaningConditions condition) => PropertyCleaner.CleanProperty(name, value, condition, removalPatterns, exclusionPatterns, log);

            properties.Title = Clean("Title", properties.Title, settings.IsCleanTitle);
            properties.Author = Clean("Author", properties.Author, settings.IsCleanAuthor);
            properties.LastSavedBy = Clean("LastSavedBy", properties.LastSavedBy, settings.IsCleanAuthor);
            properties.Subject = Clean("Subject", properties.Subject, settings.IsCleanSubject);
            properties.Keywords = Clean("Keywords", properties.Keywords, settings.IsCleanKeywords);
            properties.Category = Clean("Category", properties.Category, settings.IsCleanCategory);
            properties.Comments = Clean("Comments", properties.Comments, settings.IsCleanComments);
            properties.Company = Clean("Company", properties.Company, settings.IsCleanCompany);
            properties.Manager = Clean("Manager", properties.Manager, settings.IsCleanManager);

            if (settings.IsCleanCustomProperties == CleaningConditions.CleanConditionallyByRegex)
            {
                // Names are collected first and removed after the loop, because removing items
                // while the foreach walks the collection would change it under its enumerator.
                var keysToRemove = new List<string>();
                foreach (DocumentProperty metadataEntry in customProperties)
                {
                    // Only string values are checked, and a property is removed only when cleaning
                    // emptied it completely; an empty value is kept.
                    var val = metadataEntry.Value as string;
                    // A value that cleaning only shortens is not written back. For example, with
                    // the removal pattern "secret", the value "secret" is removed, but "Project
                    // secret" cleans to "Project" and the property stays as it was.
                    if (!String.IsNullOrEmpty(val) && String.IsNullOrEmpty(Clean(metadataEntry.Name, val, CleaningConditions.CleanConditionallyByRegex)))
                    {
                        keysToRemove.Add(metadataEntry.Name);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    customProperties.Remove(key);
                }
            }
            // Under CleanAlways, every custom property name is logged, whatever the type of its
            // value, before all of them are cleared. Under DoNotClean, neither branch runs.
            if (settings.IsCleanCustomProperties == CleaningConditions.CleanAlways)
            {
                foreach (DocumentProperty metadataEntry in customProperties)
                {
                    log.Add(metadataEntry.Name);
                }
                customProperties.Clear();
            }
        }
    }
}
