/*
 * Holds an approver's key (id, user id and level) and a pair mapping an old approver id to a new
 * one.
 */
namespace IncidentReporter.DAL.Models
{
    public sealed class ApproverKeyDTO
    {
        public int Id { get; set; }          
        public int UserId { get; set; }
        public string LevelOfApprover { get; set; }
    }

    public sealed class ApproverIdRemapDTO
    {
        public int OldApproverId { get; set; }
        public int NewApproverId { get; set; }
    }
}
