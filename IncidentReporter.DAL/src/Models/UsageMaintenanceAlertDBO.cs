using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One usage-based maintenance alert for an asset; either UsageMaintenanceId or MimetoModuleId may
    /// be null, so readers must handle both.
    /// </summary>
    public class UsageMaintenanceAlertDBO
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int AssetId { get; set; }

        public int? UsageMaintenanceId { get; set; }

        public int? MimetoModuleId { get; set; }

        /// <summary>
        /// Decimal keeps the measured usage exact; its meaning depends on UnitId.
        /// </summary>
        public decimal UsageValue { get; set; }

        public int UnitId { get; set; }

        public UsageMaintenanceAlertStatus AlertStatus { get; set; }

        public DateTime AlertTime { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public RecordStatus Status { get; set; }
    }
}
