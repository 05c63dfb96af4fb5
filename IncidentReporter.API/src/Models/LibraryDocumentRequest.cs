using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// A library document's fields, sent as JSON in the form field "Request" beside its files
    /// (create and update). DeletedAttachmentIds names files of the document to drop on update.
    /// </summary>
    public class LibraryDocumentRequest
    {
        public string Name { get; set; }
        public List<string> Keywords { get; set; }
        public List<int> CategoryIds { get; set; }
        public object ConfigChecks { get; set; }
        public bool EnableTemporaryBlock { get; set; }
        public bool IsActive { get; set; } = true;
        public List<int> DeletedAttachmentIds { get; set; }
    }
}
