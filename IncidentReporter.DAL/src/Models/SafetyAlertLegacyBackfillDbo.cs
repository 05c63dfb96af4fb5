using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Holds legacy source values needed to rebuild SafetyAlertJsonChecks.Checks
    /// for SafetyAlerts created before JSON migration.
    /// </summary>
    public class SafetyAlertLegacyBackfillDbo
    {
        /// <summary>
        /// HasChecksRow tells whether a SafetyAlertJsonChecks row already exists, which decides
        /// between inserting and updating it.
        /// </summary>
        public int SafetyAlertId { get; set; }
        public int CategoryId { get; set; }
        public int ReportedBy { get; set; }
        public DateTime? AlertTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        public string Checks { get; set; }
        public string ListPageChecks { get; set; }
        public bool HasChecksRow { get; set; }
    }
}
