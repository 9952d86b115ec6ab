/*
 * Maps one row of the DocumentFiles table: the document's processing status, whether its metadata
 * and images were cleaned, and the cleaning results.
 */
namespace Brateria.Metadata.Entities
{
    public class DocumentFile
    {
        public int Id { get; set; }
        public DocumentStatus Status { get; set; }
        public bool IsMetadataCleaned { get; set; }
        public bool IsImagesCleaned { get; set; }
        public string MetadataCleanedNote { get; set; }
        public string RemovedFields { get; set; }
        public string HashOut { get; set; }
    }
}
