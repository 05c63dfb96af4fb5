namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The value 2 is not used; stored audits keep 1, 3 or 4, so don't renumber.
    /// </summary>
    public enum AuditStatusEnum
    {
        Planned = 1,
        Completed = 3,
        Draft = 4
    }
}
