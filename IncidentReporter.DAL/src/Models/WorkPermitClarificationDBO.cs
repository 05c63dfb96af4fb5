/*
 * Maps a clarification raised on a work permit: the question and its answer, the approver and user
 * involved, its status as an enum and as text, and audit fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitClarificationDBO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public int ApproverId { get; set; }
        public int UserId { get; set; }
        public string Clarification { get; set; }
        public string Answer { get; set; }
        /// <summary>
        /// ClarificationStatusString sits beside the enum as a text form, and the two are set
        /// independently.
        /// </summary>
        public WorkPermitClarificationStatusEnum ClarificationStatus { get; set; }
        public string ClarificationStatusString{ get; set; }
        /// <summary>
        /// ClarifiedBy, ModifiedBy and ModifiedOn are nullable, so a row can leave them empty.
        /// </summary>
        public int? ClarifiedBy { get; set; }
        public int CreatedBy{ get; set; }
        public DateTime CreatedOn { get; set; }
        
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }

        public RecordStatus Status { get; set; }
    }
}
