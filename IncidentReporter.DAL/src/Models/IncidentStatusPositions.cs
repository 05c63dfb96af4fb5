namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Positions of an organisation's incident statuses, as the ticket count queries compare them
    /// (IncidentsRepo: Assigned is position 4, Closed 3, and the open tickets are those at 1, 2, 4
    /// and 6).
    /// </summary>
    public enum IncidentOrgStatusEnum
    {
        New = 1,
        Pending = 2,
        Close = 3,
        Assigned = 4,
        Denied = 6
    }

    /// <summary>
    /// The same status positions as seen on a ticket: 1 is the first (open) status, 2 the resolved
    /// one and 4 the assigned, in progress one.
    /// </summary>
    public enum TicketStatusPosition
    {
        New = 1,
        Resolved = 2,
        InProgress = 4
    }
}
