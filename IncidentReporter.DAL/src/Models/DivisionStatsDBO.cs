/*
 * Groups statistics about divisions: usage counts per division flag, incidents raised per
 * division, counts per division setting, and escalation and resolution figures with the incident
 * types found at the extremes.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DivisionStats
    {
        public string DivisionFlag { get; set; }
        public int UsageCount { get; set; }
    }
    public class IncidentStats
    {
        public string DivisionName { get; set; } 
        public int IncidentsRaised { get; set; }
    }
    /// <summary>
    /// Each count is a plain int, so a value that is never filled reads as zero rather than null.
    /// </summary>
    public class DivisionFlagStats
    {
        public int AnonymousReportingCount { get; set; }
        public int DuplicateDetectionCount { get; set; }
        public int AssetsEnabledCount { get; set; }
        public int UsersEnabledCount { get; set; }
        public int MediaEnabledCount { get; set; }
        public int IncidentsInGeofenceOnlyCount { get; set; }
        public int PermitAllAppUsersCount { get; set; }
        public int PermitAllFieldStaffCount { get; set; }
    }
    public class DivisionStatsDBO
    {
        public int MaxEscalationLevel { get; set; }
        public List<string> IncidentTypesMaxEscalationLevel { get; set; }
        public int MinEscalationLevel { get; set; }
        public List<string> IncidentTypesMinEscalationLevel { get; set; }
        public List<string> IncidentTypeMaxEscalations { get; set; }
        public List<string> IncidentTypeNoEscalations { get; set; }
        public int IncidentsEscalated { get; set; }
        public int UsersNotified { get; set; }
        /// <summary>
        /// The average resolution is kept twice, as a number of hours and as a preformatted string;
        /// nothing here keeps the two in step.
        /// </summary>
        public double AvgResolutionHours { get; set; }
        public string AvgResolutionTime { get; set; }
        public int TotalIncidents { get; set; }

        /// <summary>
        /// Neither nested list has an initializer, so both stay null until assigned.
        /// </summary>
        public List<DivisionStats> DivisionStats { get; set; }
        public List<IncidentStats> IncidentStats { get; set; }
    }
}
