/*
 * Holds audit comment history rows with author names, status, timestamps and attached files.
 * AuditTypeHistoryDbo repeats the same fields except ModifiedOn, and neither class has logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditHistoryDBO
    {
        public int Id { get; set; }
        public int? AuditId { get; set; }
        public int EntityId { get; set; }
        public AuditCommentEntityType EntityType { get; set; }
        /// <summary>
        /// NoEmoji marks only Comments. The separate Comment property below has no such attribute,
        /// so whatever that attribute enforces does not reach it.
        /// </summary>
        [NoEmoji]
        public string Comments { get; set; }
        public int? CreatedBy { get; set; }
        public int? CreatedById { get; set; }
        public int CommentedById { get; set; }
        public int? ModifiedBy { get; set; }
        public string CreatedByName { get; set; }
        public string CommentedByDisplayName { get; set; }
        public string ModifiedByName { get; set; }
        public string Comment { get; set; }
        public string PastTenseName { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Both timestamps default to the UTC time at construction, so a new history row is stamped
        /// even if the caller sets neither.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// This list is not initialised, so it is null rather than empty until assigned.
        /// </summary>
        public List<AuditCommentAttachmentDBO> AuditAttachments { get; set; }
        public string CreatedByPicture { get; set; }
    }

    public class AuditTypeHistoryDbo
    {
        public int Id { get; set; }
        public int? AuditId { get; set; }
        public int EntityId { get; set; }
        public AuditCommentEntityType EntityType { get; set; }
        [NoEmoji]
        public string Comments { get; set; }
        public int? CreatedBy { get; set; }
        public int? CreatedById { get; set; }
        public int CommentedById { get; set; }
        public int? ModifiedBy { get; set; }
        public string CreatedByName { get; set; }
        public string CommentedByDisplayName { get; set; }
        public string ModifiedByName { get; set; }
        public string Comment { get; set; }
        public string PastTenseName { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Defaults to the UTC time at construction. This type has no ModifiedOn to pair with it.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public List<AuditCommentAttachmentDBO> AuditAttachments { get; set; }
        public string CreatedByPicture { get; set; }
    }

}
