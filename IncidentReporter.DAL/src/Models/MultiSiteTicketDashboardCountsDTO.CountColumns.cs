namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A site's row of the multi-site count tables (`@@TicketsCountForMultipleSites`,
    /// `@@SafetyAlertsCountForMultipleSites`) comes back flat; its columns fill Counts: all raised, those open
    /// (at the open status), those in progress (assigned) and those closed.
    /// </summary>
    public partial class MultiSiteTicketDashboardCountsDTO
    {
        public int JobsOpened { set { SiteCounts.TotalAlert = value; } }
        public int JobsNew { set { SiteCounts.OpenAlert = value; } }
        public int JobsInProgress { set { SiteCounts.AssignedAlert = value; } }
        public int JobsClosed { set { SiteCounts.ClosedAlert = value; } }
        public int SafetyObservationsOpened { set { SiteCounts.TotalAlert = value; } }
        public int SafetyObservationsClosed { set { SiteCounts.ClosedAlert = value; } }

        private TicketDashboardCountsDTO SiteCounts => Counts ?? (Counts = new TicketDashboardCountsDTO());
    }
}
