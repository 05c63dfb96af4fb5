/*
 * Holds incident counts by status, a total, a plain Count and an optional division and Date; every
 * field is nullable, so an unset count stays null rather than 0.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentCountDBO
    {
        public int? OpenIncidents { get; set; }
        public int? ResolvedIncidents { get; set; }
        public int? ClosedIncidents { get; set; }
        public int? TotalIncidents { get; set; }
        public int? DivisionId { get; set; }
        public string DivisionName { get; set; }
        public int? Count { get; set; }
        public DateTime? Date { get; set; }
    }
}
