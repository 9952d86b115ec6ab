/*
 * Maps one recorded image of a document file, located by page number and image index, with whether
 * it was replaced.
 */
namespace Brateria.Metadata.Entities
{
    public class DocumentImage
    {
        public int Id { get; set; }
        public int DocumentFileId { get; set; }
        public int PageNumber { get; set; }
        public int ImageIndex { get; set; }
        public bool IsReplaced { get; set; }
    }
}
