/*
 * Represents one investigation comment with its author, audit fields, record status and
 * attachments.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public InvestigationCommentEntityType EntityType { get; set; }
        public string Comment { get; set; }
        public int CommentedBy { get; set; }
        /// <summary>
        /// CreatedOn and ModifiedOn default to the current UTC time when the object is built, so a
        /// new comment has timestamps even if they are never set.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string CommentedByName { get; set; }
        public string CreatedByPicture { get; set; }
        public List<InvestigationAttachmentDBO> Attachments { get; set; }
    }
}
