/*
 * A user's KPI summary for one master and date range, carrying its lines as a nested list.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserKpiSummaryDTO
    {
        public DateTime EndDate { get; set; }
        public int KpiMasterId { get; set; }
        public string KpiMasterName { get; set; }
        public DateTime StartDate { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// UserKpisList has no initializer, so it is null until assigned.
        /// </summary>
        public List<UserKpiItemDTO> UserKpisList { get; set; }
    }

    /// <summary>
    /// One KPI line of a user's KPI summary.
    /// </summary>
    public class UserKpiItemDTO
    {
        public int LookupId { get; set; }
        public string Unit { get; set; }
        public bool IsUnitNotApplicable { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// ExpectedNumber, AchievedNumber and Rating are nullable decimals, so a missing value
        /// stays null rather than reading as 0.
        /// </summary>
        public decimal? ExpectedNumber { get; set; }
        public decimal? AchievedNumber { get; set; }
        public decimal? Rating { get; set; }
        public bool IsManual { get; set; }
    }
}
