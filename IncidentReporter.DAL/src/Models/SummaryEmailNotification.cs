/*
 * Defines the data carriers for summary and report emails: notifications that pair recipients with
 * a finished email body, week date ranges, aggregated lists across a user's sites, per-module
 * weekly report lists, and a plant weekly report built from nested sections. Every notification
 * class holds its body as a ready-made string. SummaryEmailNotification takes a single address,
 * while the weekly report, PTW and EHS notifications take lists of addresses.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SummaryEmailNotification
    {
        /// <summary>
        /// SiteId is nullable, so a summary can be stored without a site.
        /// </summary>
        public int UserId { get; set; }
        public string UserEmail { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public string EmailBody { get; set; }
        /// <summary>
        /// EmailType is free text, and nothing here limits its values.
        /// </summary>
        public string EmailType { get; set; }
    }

    /// <summary>
    /// Holds the bounds of the current week and the next week; nothing here checks that each start
    /// comes before its end or that the two weeks are adjacent.
    /// </summary>
    public class WeekDateRanges
    {
        public DateTime CurrentWeekStart { get; set; }
        public DateTime CurrentWeekEnd { get; set; }
        public DateTime NextWeekStart { get; set; }
        public DateTime NextWeekEnd { get; set; }
    }

    /// <summary>
    /// Aggregated data for multi-site user weekly summary email
    /// </summary>
    public class UserMultiSiteSummaryData
    {
        /// <summary>
        /// SiteNames keeps the separate names and SiteNamesDisplay the joined text; nothing here
        /// builds one from the other.
        /// </summary>
        public List<string> SiteNames { get; set; }
        public string SiteNamesDisplay { get; set; } // e.g., "Site A, Site B and Site C"
        public List<IncidentDBO> SafetyAlertsClosed { get; set; }
        public List<TaskByIdDTO> ActionTrackersClosed { get; set; }
        public List<InspectionResponseDBO> InspectionsApproved { get; set; }
        public List<MocDBO> MOCsApproved { get; set; }
        public List<RiskAssessmentResponseDTO> HIRAsApproved { get; set; }
        public List<CourseBatchesDBO> TrainingCompleted { get; set; }
        public List<TaskByIdDTO> ActionTrackersDue { get; set; }
        public List<InspectionResponseDBO> InspectionsDue { get; set; }
    }

    public class WeeklyReportDataDTO
    {
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Each module's results sit in their own list, and any list that is never filled stays
        /// null.
        /// </summary>
        public ReportType ReportType { get; set; }
        public List<WeeklyReminderReportTaskDTO> ActionTrackerReports { get; set; }
        public List<SafetyAlertWeeklyReminderDTO> SafetyAlertReports { get; set; }
        public List<IncidentInvestigationReminderResponseDTO> IncidentManagementReports { get; set; }
        public List<WeeklyReminderReportMocDTO> MocReports { get; set; }
        public List<PssrWeeklyReminderDTO> PssrReports { get; set; }
        public List<InspectionReminderResponseDTO> InspectionReports { get; set; }
        public List<RiskAssessmentReminderResponseDTO> RiskAssessmentReports { get; set; }
        public List<AuditWeeklyReminderDTO> AuditReports { get; set; }
        public List<WeeklyReminderReportTrainingDTO> TrainingReports { get; set; }
        public List<HealthDraftReminderResponseDto> HealthReports { get; set; }
    }

    public class WeeklyReportEmailNotification
    {
        public int UserId { get; set; }
        public List<string> UserEmail { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public string EmailBody { get; set; }
    }

    /// <summary>
    /// DTO for Permit to Work Daily Summary Email Notification
    /// </summary>
    public class PtwDailySummaryEmailNotification
    {
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public List<string> RecipientEmails { get; set; }
        /// <summary>
        /// Date here and GeneratedOn below are strings, so their format is set by whatever fills
        /// them.
        /// </summary>
        public string Date { get; set; }
        public string EmailBody { get; set; }
    }

    /// <summary>
    /// DTO for EHS Daily Summary Email Notification
    /// </summary>
    public class SafetyAlertEhsSummaryEmailNotification
    {
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public List<string> RecipientEmails { get; set; }
        public string EmailBody { get; set; }
        public string GeneratedOn { get; set; }
    }

    /// <summary>
    /// DTO for weekly report data
    /// </summary>
    public class WeeklyReportData
    {
        /// <summary>
        /// Each section is a nested object that stays null until assigned, while PlantHSEKPIs holds
        /// a list of rows.
        /// </summary>
        public string PlantName { get; set; }
        public SafetyAlertData SafetyAlert { get; set; }
        public ActionTrackerData ActionTracker { get; set; }
        public TrainingData Training { get; set; }
        public IndividualTrainingComplianceData IndividualTrainingCompliance { get; set; }
        public WorkPermitsData WorkPermits { get; set; }
        public OHCWalkinsData OHCWalkins { get; set; }
        public IncidentsData Incidents { get; set; }
        public IncidentRecommendationsData IncidentRecommendations { get; set; }
        public ScheduledInspectionsData ScheduledInspections { get; set; }
        public System.Collections.Generic.List<PlantHSEKPIData> PlantHSEKPIs { get; set; }
        public DateTime ReportDate { get; set; }
        public DateTime WeekStartDate { get; set; }
        public DateTime WeekEndDate { get; set; }
    }

    public class SafetyAlertData
    {
        /// <summary>
        /// Counts for the last week, MTD and YTD sit beside the annual target, all as ints.
        /// </summary>
        public int LastWeekNumbers { get; set; }
        public int MTDNumbers { get; set; }
        public int YTDNumbers { get; set; }
        public int AnnualTargetNumbers { get; set; }
    }

    public class ActionTrackerData
    {
        public int TotalAction { get; set; }
        public int ActionsClosed { get; set; }
        /// <summary>
        /// The percentages are stored as doubles next to their counts; nothing in this class
        /// computes them or keeps them in step with TotalAction.
        /// </summary>
        public double ActionsClosedPercentage { get; set; }
        public int ActionsOpen { get; set; }
        public double ActionsOpenPercentage { get; set; }
        /// <summary>
        /// Overdue actions are split into two counts, one below 30 and one above.
        /// </summary>
        public int ActionsOverdueLess30 { get; set; }
        public int ActionsOverdueMore30 { get; set; }
    }

    public class TrainingData
    {
        public int OnRoleTrained { get; set; }
        public int OffRoleTrained { get; set; }
        public double OnRoleHours { get; set; }
        public double OffRoleHours { get; set; }
        public int ActualPeople { get; set; }
        public double IndividualAverageManhoursAchieved { get; set; }
        public double YearlyOnRoleHours { get; set; }
        /// <summary>
        /// The initializer sets the target to 50, and that value stays unless a caller assigns
        /// another.
        /// </summary>
        public int TargetOnRolePeople { get; set; } = 50;
    }

    public class IndividualTrainingComplianceData
    {
        public int OnRolePeopleCount { get; set; }
        public int PeopleCompleted8Hrs { get; set; }
        public double AverageTrainingHours { get; set; }
        /// <summary>
        /// TargetHours is 8 unless assigned, and changing it does not recompute
        /// PeopleCompleted8Hrs.
        /// </summary>
        public int TargetHours { get; set; } = 8;
    }

    public class WorkPermitsData
    {
        /// <summary>
        /// The raised, MTD and YTD permit counts are plain ints and read zero when unset.
        /// </summary>
        public int WorkPermitsRaised { get; set; }
        public int WorkPermitsMTD { get; set; }
        public int WorkPermitsYTD { get; set; }
    }
}
