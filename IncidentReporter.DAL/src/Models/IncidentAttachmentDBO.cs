/*
 * Holds one media item tied to a user and, through the nullable IncidentId, optionally to an
 * incident; Direction and Type are free strings rather than enums, so any value is accepted.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentAttachmentDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public string MediaUrl { get; set; }
        public string Direction { get; set; }
        public string SubjectId { get; set; }
        public string GalleryName { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? IncidentId { get; set; }
        public string Type { get; set; }
    }
}
