/*
 * Holds MOC clarifications in two shapes. A stored row links a question to a MOC, an approver and
 * a user, with its answer, status and audit fields. A list entry shows who asked and who answered,
 * by id and name, and when.
 */
namespace IncidentReporter.DAL.Models
{
    using System;

    public class MocClarificationDBO
    {
        public int Id { get; set; }
        public int MocId { get; set; }
        public int ApproverId { get; set; }
        public int UserId { get; set; }
        public string Clarification { get; set; }
        public string Answer { get; set;}
        /// <summary>
        /// Status is held both as the enum and as text; the two are set independently, so this
        /// class does not keep them in step.
        /// </summary>
        public MocClarificationStatusEnum ClarificationStatus { get; set; }
        public string ClarificationStatusString { get; set; }
        public int? ClarifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class MocClarificationListDTO
    {
        public int Id { get; set; }
        public int RequestedBy { get; set; }
        public string RequestedByName { get; set; }
        public DateTime RequestedOn { get; set; }
        public string Clarification { get; set; }
        public string Answer { get; set; }
        public int AnsweredBy { get; set; }
        public string AnsweredByName { get; set; }
        /// <summary>
        /// Nullable, while AnsweredBy is a plain int, so an unanswered entry shows AnsweredBy as 0
        /// unless it is set.
        /// </summary>
        public DateTime? AnsweredOn { get; set; }
    }
}
