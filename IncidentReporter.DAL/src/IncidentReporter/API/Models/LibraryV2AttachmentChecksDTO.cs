/*
 * Carries a check payload, as raw JSON, for one attachment within a library.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    public class LibraryV2AttachmentChecksDTO
    {
        public int LibraryId { get; set; }
        public int AttachmentId { get; set; }
        public JToken Checks { get; set; }
    }
}
