/*
 * Describes MOC history. A paged filter selects by organisation. A history entry ties a MOC and an
 * entity of a given type to comments, an optional status, author names, attachments and a picture.
 * A request posts a comment with an optional status, clarification and sequence.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.Collections.Generic;

    public class MocHistoryFilterDTO
    {
        public int OrgId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }

   public class MocHistoryDBO
    {
        public int Id { get; set; }
        public int MocId { get; set; }
        public int EntityId { get; set; }
        public MocCommentEntityType EntityType { get; set; }
        /// <summary>
        /// Comments and Comment are two separate strings on the entry, each set on its own.
        /// </summary>
        public string Comments { get; set; }

        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public string CreatedByName { get; set; }
        public string ModifiedByName { get; set; }
        public int? StatusId { get; set; }
        public string Comment { get; set; }
        public string PastTenseName { get; set; }
        /// <summary>
        /// Both timestamps default to the UTC time at construction, so a new entry has them even if
        /// the caller assigns neither.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;
        public RecordStatus Status { get; set; }
        public List<MocHistoryAttachmentDBO> Attachments { get; set; }
        public string CreatedByPicture { get; set; }
    }

    public class CreateMOCCommentRequestDTO
    {
        [NoEmoji]
        public string Comment { get; set; }
        /// <summary>
        /// All three links are nullable, so a comment can be posted without a status, clarification
        /// or sequence.
        /// </summary>
        public int? StatusId { get; set; }
        public int? ClarificationId { get; set; }
        public int? Sequence { get; set; }

    }
}
