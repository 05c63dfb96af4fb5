namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One of an organisation's MOC statuses (moc_organisation_statuses), in Position order.
    /// </summary>
    public class MocStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// The positions of an organisation's MOC statuses that the MOC workflow moves a request to:
    /// pending with its approvers (3, Assigned), sent back for clarification (4), approved by every
    /// approver and ready for review (5), and rejected/cancelled (6).
    /// </summary>
    public enum MocStatusPosition
    {
        Pending = 3,
        ForClarification = 4,
        ReadyForReview = 5,
        Rejected = 6
    }
}
