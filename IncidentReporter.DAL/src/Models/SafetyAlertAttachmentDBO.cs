/*
 * One safety alert attachment as a type name and a path.
 */
namespace IncidentReporter.DAL.Models
{
    public class SafetyAlertAttachmentDBO
    {
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
    }
}
