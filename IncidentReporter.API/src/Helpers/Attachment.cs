/*
 * Holds an uploaded file together with its name, unique name, extension, size, optional type and
 * relative path, with no behavior of its own.
 */
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public class Attachment
    {
        public string FileName { get; set; }
        public string FileUniqueName { get; set; }
        public string Extension { get; set; }
        public int FileSize { get; set; }
        public AttachmentType? AttachmentType { get; set; }
        public string RelativePath { get; set; }
        public HttpPostedFile File { get; set; }
    }
}
