/*
 * One history entry for a risk assessment entity: comment text, audit fields, the commenting user
 * with an optional display name and picture, and attachments as DTOs.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.Collections.Generic;

    public class RiskAssessmentHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public RiskAssessmentCommentEntityType EntityType { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// CommentedBy is separate from CreatedBy, so the user shown for a comment can differ from
        /// the user who stored the row.
        /// </summary>
        public int CommentedBy { get; set; }
        public string? CreatedByPicture { get; set; }

        public string? CommentedByDisplayName { get; set; }
        public List<RiskAssessmentAttachmentDTO>? HistoryAttachments { get; set; }
    }
}
