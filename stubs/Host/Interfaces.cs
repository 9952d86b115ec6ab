// Stand-in for the document-processing host's SDK (CECommon.Interfaces): the activity contract and the
// host's plain document process, whose current documents are those not in error.
using System.Collections.Generic;
using System.Linq;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    public interface IFieldPopulator
    {
    }

    public class SelectedWorkflow
    {
        public bool IgnoreErrorDocuments { get; set; }
    }

    public interface IDocumentProcess
    {
        IEnumerable<WorkflowDocument> AllExportDocuments { get; }
        IEnumerable<WorkflowDocument> CurrentExportDocuments { get; }
        IEnumerable<WorkflowDocument> AllExportDocumentsError { get; }
        SelectedWorkflow ISelectedWorkflow { get; }
        int LicenseCount { get; set; }
        int PageCount { get; set; }
        int PageLicenseCount { get; set; }
    }

    public class DocumentProcess : IDocumentProcess
    {
        public List<WorkflowDocument> Documents { get; } = new List<WorkflowDocument>();

        public IEnumerable<WorkflowDocument> AllExportDocuments => Documents;

        public IEnumerable<WorkflowDocument> CurrentExportDocuments => Documents.Where(d => d.DocumentState.State != DocumentState.DocumentStates.Error);

        public IEnumerable<WorkflowDocument> AllExportDocumentsError => Documents.Where(d => d.DocumentState.State == DocumentState.DocumentStates.Error);

        public SelectedWorkflow ISelectedWorkflow { get; } = new SelectedWorkflow();

        public int LicenseCount { get; set; }
        public int PageCount { get; set; }
        public int PageLicenseCount { get; set; }
    }
}
