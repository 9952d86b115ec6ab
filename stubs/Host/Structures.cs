// Stand-in for the document-processing host's SDK (CECommon.Structures, MelbeTor.Structures): the
// documents, their media entries, metadata and progress messages that the host hands to an activity.
using System.Collections.Generic;

namespace CECommon.Structures
{
    public enum ProgressTypes { Inform, Warning }

    public class ProgressMessage
    {
        public ProgressMessage(string text, int processId, ProgressTypes type)
        {
            Text = text;
            ProcessId = processId;
            Type = type;
        }

        public string Text { get; }
        public int ProcessId { get; }
        public ProgressTypes Type { get; }
    }

    public enum RecognitionExportTypes { Default, AnonymiseDocument }

    public class DocumentState
    {
        public enum DocumentStates { Ok, Error }

        public DocumentStates State { get; set; }
        public string Note { get; set; }
    }

    public class DocumentMedia
    {
        public string FileName { get; set; }
        public RecognitionExportTypes RecognitionExportType { get; set; }
        public int PageCount { get; set; }
        public DocumentMetadata Metadata { get; set; }
    }

    public class WorkflowDocument
    {
        public List<DocumentMedia> Media { get; set; } = new List<DocumentMedia>();
        public DocumentState DocumentState { get; set; } = new DocumentState();
        public int DocumentIdExternalInt { get; set; }
        public string UserFileName { get; set; }
    }

    public class DocumentMetadata
    {
        public List<MelbeTor.Structures.PdfImageMetadata> Images { get; set; } = new List<MelbeTor.Structures.PdfImageMetadata>();
        public List<string> RemovedFields { get; set; } = new List<string>();
        public bool IsDocumentChanged { get; set; }
        public string HashOut { get; set; }
        public List<string> Author { get; set; } = new List<string>();
    }
}

namespace MelbeTor.Structures
{
    public class PdfImageMetadata
    {
        public int PageNumber { get; set; }
        public int ImageIndex { get; set; }
        public bool IsReplaced { get; set; }
        public List<MetadataProperty> MetadataProperties { get; set; } = new List<MetadataProperty>();
    }

    public class MetadataProperty
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
