/*
 * Request body for adding a document to a library, optionally with no attachment.
 */
namespace IncidentReporter.API.Models
{
    public class CreateLibraryV2DocumentDto
    {
        public string FileName { get; set; }
        public bool createDocumentWithoutAttachment { get; set; } = false;
        public string AttachmentTypeName { get; set; }
    }
}
