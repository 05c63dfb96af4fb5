namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The value 2 is not used; stored audits keep these numbers, so don't renumber (new ones go at
    /// the end). Audits compare their status by these names.
    /// </summary>
    public enum AuditStatusEnum
    {
        Planned = 1,
        Completed = 3,
        Draft = 4,
        ToDo = 5,
        InProgress = 6,
        Submitted = 7
    }
}
