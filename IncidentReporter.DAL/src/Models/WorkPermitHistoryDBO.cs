/*
 * Maps one history entry on a work permit, linking a commented entity by type and id, with audit
 * fields, display names and picture, an optional status id and its attachments. CreatedOn and
 * ModifiedOn are set to the current UTC time at construction, so a new entry carries a timestamp
 * even when the caller sets neither.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitHistoryDBO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }

        public int EntityId { get; set; }
        public WorkPermitCommentEntityType EntityType { get; set; }

        /// <summary>
        /// Comments and the later Comment are separate strings, and nothing here ties them
        /// together.
        /// </summary>
        public string Comments { get; set; }

        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;

        public RecordStatus Status { get; set; }

        public string CreatedByName { get; set; }
        public string ModifiedByName { get; set; }

        public int? StatusId { get; set; }
        public string Comment { get; set; }
        public string PastTenseName { get; set; }
        public List<WorkPermitHistoryAttachmentDBO> Attachments { get; set; }
        public string CreatedByPicture { get; set; }

    }
}
