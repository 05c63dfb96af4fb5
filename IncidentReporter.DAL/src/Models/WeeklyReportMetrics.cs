/*
 * Holds the per-site counts, hours and KPI rows that feed a weekly summary, grouped by area:
 * safety alerts, action trackers, training, work permits, OHC walk-ins, incidents, inspections and
 * plant KPIs. Every dictionary property starts as an empty map, so a filler can add sites without
 * creating it first, and a reader sees an empty map rather than null unless a setter assigns null.
 * Reading a missing site through the indexer throws KeyNotFoundException, so the zero-for-missing
 * rule is met with TryGetValue or GetValueOrDefault.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // Weekly summary metrics. Each dictionary is keyed by site id; a site that is missing reads
    // as zero for the callers.

    public class SafetyAlertMetrics
    {
        /// <summary>
        /// Counts for the last week, month to date and year to date sit beside the yearly goal in
        /// SiteAnnualTarget, and all four maps are keyed by the same site id.
        /// </summary>
        public Dictionary<int, int> SiteLastWeekCount { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteMTDCount { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteYTDCount { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteAnnualTarget { get; set; } = new Dictionary<int, int>();
    }

    public class ActionTrackerMetrics
    {
        /// <summary>
        /// Total, closed and open actions are separate maps; nothing here enforces that open plus
        /// closed equals total.
        /// </summary>
        public Dictionary<int, int> SiteTotalActions { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteClosedActions { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteOpenActions { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteOverdue30Actions { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteOverdue30PlusActions { get; set; } = new Dictionary<int, int>();
    }

    public class TrainingMetrics
    {
        /// <summary>
        /// Counts are int maps and hours are double maps, so fractional hours are kept; the Yearly
        /// maps hold year-long figures beside the period ones.
        /// </summary>
        public Dictionary<int, int> SiteOnRoleTrainedCount { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteOffRoleTrainedCount { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, double> SiteOnRoleHours { get; set; } = new Dictionary<int, double>();
        public Dictionary<int, double> SiteOffRoleHours { get; set; } = new Dictionary<int, double>();
        public Dictionary<int, int> SiteOnRolePeopleCount { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteYearlyOnRoleTotalPeople { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteYearlyPeopleCompleted8Hrs { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, double> SiteYearlyOnRoleHours { get; set; } = new Dictionary<int, double>();
        /// <summary>
        /// SiteAverageTrainingHours is stored rather than computed from the other maps, so it must
        /// be filled along with them.
        /// </summary>
        public Dictionary<int, double> SiteAverageTrainingHours { get; set; } = new Dictionary<int, double>();
        public Dictionary<int, int> SitePeopleCompleted8Hrs { get; set; } = new Dictionary<int, int>();
    }

    public class WorkPermitsMetrics
    {
        public Dictionary<int, int> SiteWeeklyPermits { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteMTDPermits { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteYTDPermits { get; set; } = new Dictionary<int, int>();
    }

    /// <summary>
    /// Per site, a map from the walk-in type name to its count for the period.
    /// </summary>
    public class OHCWalkinsMetrics
    {
        /// <summary>
        /// Only the outer maps start empty; each site's inner map must be created before counts are
        /// added, and a type name absent from it reads as zero just as an absent site does.
        /// </summary>
        public Dictionary<int, Dictionary<string, int>> SiteWalkinsLastWeek { get; set; } = new Dictionary<int, Dictionary<string, int>>();
        public Dictionary<int, Dictionary<string, int>> SiteWalkinsMTD { get; set; } = new Dictionary<int, Dictionary<string, int>>();
        public Dictionary<int, Dictionary<string, int>> SiteWalkinsYTD { get; set; } = new Dictionary<int, Dictionary<string, int>>();
    }

    public class IncidentsMetrics
    {
        /// <summary>
        /// Three incident groups each carry last-week, month-to-date, year-to-date and pending
        /// counts, twelve maps in all.
        /// </summary>
        public Dictionary<int, int> SiteFirstAidCaseLastWeek { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFirstAidCaseMtd { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFirstAidCaseYtd { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFirstAidCasePending { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteReportableAccidentLastWeek { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteReportableAccidentMtd { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteReportableAccidentYtd { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteReportableAccidentPending { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFireOthersLastWeek { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFireOthersMtd { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFireOthersYtd { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteFireOthersPending { get; set; } = new Dictionary<int, int>();
    }

    public class InspectionsMetrics
    {
        /// <summary>
        /// Scheduled, completed and overdue counts are filled independently per site.
        /// </summary>
        public Dictionary<int, int> SiteScheduledInspections { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteCompletedInspections { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> SiteOverdueInspections { get; set; } = new Dictionary<int, int>();
    }

    /// <summary>
    /// One plant KPI row of a site: the KPI, its rating thresholds and what was achieved.
    /// </summary>
    public class PlantKpiFlatDTO
    {
        /// <summary>
        /// One row per site and KPI, so SiteId and SiteName repeat across a site's KPIs.
        /// </summary>
        public int SiteId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Rating_0 through Rating_5 are six separate int columns rather than a list.
        /// </summary>
        public int Rating_0 { get; set; }
        public int Rating_1 { get; set; }
        public int Rating_2 { get; set; }
        public int Rating_3 { get; set; }
        public int Rating_4 { get; set; }
        public int Rating_5 { get; set; }
        /// <summary>
        /// Both achieved values are nullable, so a KPI with nothing recorded yet holds null instead
        /// of zero.
        /// </summary>
        public decimal? AchievedNumber { get; set; }
        public decimal? AchievedRating { get; set; }
        public int LookupId { get; set; }
        public string Unit { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsManual { get; set; }
        public string SiteName { get; set; }
    }

    /// <summary>
    /// One KPI line of the monthly HSE view; Rating is text so that "N/A" can stand in it.
    /// </summary>
    public class HSEKPIItem
    {
        public string KPIName { get; set; }
        public string Rating { get; set; }
        public string Actual { get; set; }
    }
}
