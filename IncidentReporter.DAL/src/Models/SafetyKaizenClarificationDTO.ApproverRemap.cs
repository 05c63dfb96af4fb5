/*
 * Small DTOs: a comment keyed by clarification id, an approver key with a user id and a level
 * string, and an old-to-new approver id pair.
 */
namespace IncidentReporter.DAL.Models
{
    public class ClarificationCommentDTO
    {
        public int ClarificationId { get; set; }
        public string Comment { get; set; }
    }

    public sealed class ApproverKeySafetyKaizenDTO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string LevelOfApprover { get; set; }
    }

    public sealed class ApproverIdRemapSafetyKaizenDTO
    {
        public int OldApproverId { get; set; }
        public int NewApproverId { get; set; }
    }
}
