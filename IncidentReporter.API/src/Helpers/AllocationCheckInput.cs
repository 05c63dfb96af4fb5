/*
 * Groups everything one allocation test of a check needs. It holds the organisation and optional
 * site, the allocation context and module ids, and the check id. It also holds the candidate
 * window in UTC, the zone for reading local days, an audit left out of the count and two flags. It
 * has no logic or validation; each consumer reads the properties it needs.
 */
using System;
using IncidentReporter.DAL.Models.DTOs.AuditV2;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Everything either test of a check's allocation needs.
    ///
    /// The window is held in UTC, from FromUtc to ToUtc.
    /// </summary>
    public class AllocationCheckInput
    {
        public int OrgId { get; set; }
        public int? SiteId { get; set; }

        public AllocationContext Context { get; set; }
        public AllocationModuleIds ModuleIds { get; set; }

        /// <summary>The check being checked.</summary>
        public string CheckId { get; set; }

        /// <summary>
        /// The candidate window being asked about.
        /// </summary>
        public DateTime FromUtc { get; set; }
        public DateTime ToUtc { get; set; }

        /// <summary>The time zone used to read local days.</summary>
        public string TimeZoneId { get; set; }

        /// <summary>
        /// An audit left out of the count.
        /// </summary>
        public int ExcludeAuditId { get; set; }

        public bool HoldsDays { get; set; }

        public bool SkipSkills { get; set; }
    }
}
