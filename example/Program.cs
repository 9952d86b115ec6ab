// Does the host's part: loads the settings, registers the word lists and the database, builds a document
// process with one document a file and the images recorded for it in the database, runs the activity and
// prints what it left on each document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CECommon.Interfaces;
using Brateria.Metadata.DbContexts;
using CECommon.Structures;
using DaltaRo;
using DaltaRo.Settings;
using MelbeTor.Structures;
using Microsoft.EntityFrameworkCore;
using ValriNorExtraction.Settings;

string removal = null, exclusions = null, database = null;
bool ignoreErrors = false;
var files = new List<string>();
// Starts at 1 because args[0] is the settings file. Each of the three value options takes the
// argument after it, and every other argument, in order, is a document file.
for (int i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--removal": removal = args[++i]; break;
        case "--exclusions": exclusions = args[++i]; break;
        case "--db": database = args[++i]; break;
        case "--ignore-errors": ignoreErrors = true; break;
        default: files.Add(args[i]); break;
    }
}
// Exit codes are 2 for bad usage, 1 for settings errors or a failed activity, and 0 otherwise,
// even when some documents ended in an error state.
if (args.Length == 0 || files.Count == 0)
{
    Console.Error.WriteLine("usage: example SETTINGS.xml [--removal FILE] [--exclusions FILE] [--db FILE] [--ignore-errors] FILE...");
    return 2;
}

var xml = new XmlDocument();
xml.Load(args[0]);
var settings = new MetadataCleaningSettings();
settings.LoadFromXml(xml.DocumentElement, true);
// A word list or database named on the command line replaces the one from the settings file, and
// is registered globally before the settings point at it.
if (removal != null)
{
    var dictionary = new Dictionary { ConnectionString = removal };
    DatabasesCollection.AddItemGlobal(dictionary, true);
    settings.RemovalDictionary = dictionary;
}
if (exclusions != null)
{
    var dictionary = new Dictionary { ConnectionString = exclusions };
    DatabasesCollection.AddItemGlobal(dictionary, true);
    settings.ExclusionsDictionary = dictionary;
}
if (database != null)
{
    // --db takes a file path, which is made into a connection string. The same string is opened
    // later with the SQL Server provider to read the images, and IsExportToDatabase is switched
    // on.
    var relationalDatabase = new RelationalDatabase { ConnectionString = "Data Source=" + database };
    DatabasesCollection.AddItemGlobal(relationalDatabase, true);
    settings.Database = relationalDatabase;
    settings.IsExportToDatabase = true;
}
// Validation comes after the command-line overrides, so they are checked too, and every error is
// printed before the program exits.
var errors = settings.Validate();
foreach (var error in errors)
{
    Console.WriteLine("Settings error: " + error.Message);
}
if (errors.Count > 0)
{
    return 1;
}

var process = new DocumentProcess();
process.ISelectedWorkflow.IgnoreErrorDocuments = ignoreErrors;
foreach (var file in files)
{
    // Ids count from 1 in file order: the first file gets 1 and the third gets 3. The image query
    // matches DocumentFileId against this id, so database rows must be numbered in the same order
    // as the files.
    var document = new WorkflowDocument { DocumentIdExternalInt = process.Documents.Count + 1, UserFileName = Path.GetFileName(file) };
    document.Media.Add(new DocumentMedia { FileName = file, Metadata = new DocumentMetadata() });
    process.Documents.Add(document);
}
IActivity activity = new MetadataCleaner(new SynchronousProgress(m => Console.WriteLine($"[{m.Type}] {m.Text}")), 1, CancellationToken.None);
try
{
    if (database != null)
    {
        // The images the host recorded for each document are the ones the activity replaces.
        var options = new DbContextOptionsBuilder<SqlDbContext>();
        options.UseSqlServer(settings.Database.ConnectionString);
        using var context = new SqlDbContext(options.Options);
        foreach (var document in process.Documents)
        {
            // Each document has exactly one media entry, and every image recorded for its id is
            // appended to it as a page number and image index pair.
            document.Media[0].Metadata.Images.AddRange(context.DocumentImages.Where(i => i.DocumentFileId == document.DocumentIdExternalInt)
                .Select(i => new PdfImageMetadata { PageNumber = i.PageNumber, ImageIndex = i.ImageIndex }));
        }
    }
    activity.Execute(process, settings, null);
}
catch (Exception ex)
{
    Console.WriteLine("Activity failed: " + ex.Message);
    return 1;
}

// Documents were added in file order, so index i pairs each file with its own document.
for (int i = 0; i < files.Count; i++)
{
    var document = process.Documents[i];
    var media = document.Media[0];
    Console.WriteLine($"{files[i]}");
    Console.WriteLine($"  file: {media.FileName}");
    Console.WriteLine($"  state: {document.DocumentState.State} {document.DocumentState.Note}");
    Console.WriteLine($"  pages: {media.PageCount}");
    Console.WriteLine($"  changed: {media.Metadata.IsDocumentChanged}");
    Console.WriteLine($"  removed: {string.Join(", ", media.Metadata.RemovedFields)}");
    Console.WriteLine($"  hash: {media.Metadata.HashOut}");
}
Console.WriteLine($"LicenseCount: {process.LicenseCount}");
Console.WriteLine($"PageCount: {process.PageCount}");
Console.WriteLine($"PageLicenseCount: {process.PageLicenseCount}");
return 0;

/// <summary>
/// Reports each message on the thread that raises it, so it is printed as it comes.
/// </summary>
class SynchronousProgress : IProgress<ProgressMessage>
{
    private readonly Action<ProgressMessage> report;

    public SynchronousProgress(Action<ProgressMessage> report) => this.report = report;

    public void Report(ProgressMessage value) => report(value);
}
