/*
 * Carries one permit comment with an optional status, approver level, clarification and sequence.
 * Unset ids stay null rather than 0.
 */
namespace IncidentReporter.DAL.Models
{
    public class CreateWorkPermitCommentRequestDTO
    {
        [NoEmoji]
        public string Comment { get; set; }
        public int? StatusId { get; set; }
        public ApproverLevel? ApproverLevel { get; set; }
        public int? ClarificationId { get; set; }
        public int? Sequence { get; set; }
    }
}
