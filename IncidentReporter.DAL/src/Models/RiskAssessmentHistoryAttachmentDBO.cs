/*
 * Attachment row linked to a history entry. It has the same fields as the attachment DTO but lacks
 * the 500-character path length check.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentHistoryAttachmentDBO
    {
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }
}
