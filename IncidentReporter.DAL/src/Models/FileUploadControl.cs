/*
 * Five independent flags for the capture and upload kinds a section allows; each defaults to
 * false, so every kind is off until it is set.
 */
namespace IncidentReporter.DAL.Models
{
    public class FileUploadControl
    {
        public bool IsCameraAllowed { get; set; }

        public bool IsImageUploadAllowed { get; set; }

        public bool IsVideoUploadAllowed { get; set; }

        public bool IsAudioUploadAllowed { get; set; }

        public bool IsFileUploadAllowed { get; set; }        
    }
}
