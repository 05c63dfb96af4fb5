/*
 * Plain data carriers for weekly and monthly HSE summary reports, plus several organisation,
 * dashboard and audit records. No type here has methods, so other code sets and reads every value.
 * The weekly types nest: a WeeklyReportContext holds one WeeklyReportOrganisationData, which holds
 * a WeeklyReportSiteData for each site. Each site groups its per-section objects and its own
 * WeeklyReportPeriods. The monthly side instead keys each section's metrics by an int inside
 * MonthlyMetricsData. Only some collection properties have initialisers; object-typed properties
 * without one stay null until assigned, so readers must check before dereferencing or iterating.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Four walk-in categories, each counted for last week, MTD and YTD; all are plain ints that
    /// default to 0, so a section that was never filled reads as zero rather than as missing.
    /// </summary>
    public class OHCWalkinsData
    {
        public int HealthIllnessLastWeek { get; set; }
        public int HealthIllnessMTD { get; set; }
        public int HealthIllnessYTD { get; set; }
        public int HealthReviewLastWeek { get; set; }
        public int HealthReviewMTD { get; set; }
        public int HealthReviewYTD { get; set; }
        public int NewJoineeLastWeek { get; set; }
        public int NewJoineeMTD { get; set; }
        public int NewJoineeYTD { get; set; }
        public int WorkplaceInjuryLastWeek { get; set; }
        public int WorkplaceInjuryMTD { get; set; }
        public int WorkplaceInjuryYTD { get; set; }
    }

    /// <summary>
    /// Uses the same three windows as the walk-in counts plus a Pending count per category; unlike
    /// IncidentMetric on the monthly side, there is no hospital-treated category here.
    /// </summary>
    public class IncidentsData
    {
        // First Aid - OHC Treated
        public int FirstAidLastWeek { get; set; }
        public int FirstAidMTD { get; set; }
        public int FirstAidYTD { get; set; }
        public int FirstAidPending { get; set; }

        // Reportable Accident
        public int ReportableLastWeek { get; set; }
        public int ReportableMTD { get; set; }
        public int ReportableYTD { get; set; }
        public int ReportablePending { get; set; }

        // Fire/Others
        public int FireOthersLastWeek { get; set; }
        public int FireOthersMTD { get; set; }
        public int FireOthersYTD { get; set; }
        public int FireOthersPending { get; set; }
    }

    /// <summary>
    /// ActionsClosedPercentage is stored, not derived from TotalAction and ActionsClosed, so
    /// nothing here keeps it consistent with them; the two overdue buckets are separate ints split
    /// at 30.
    /// </summary>
    public class IncidentRecommendationsData
    {
        public int TotalAction { get; set; }
        public int ActionsClosed { get; set; }
        public double ActionsClosedPercentage { get; set; }
        public int ActionsOpen { get; set; }
        public int ActionsOverdueLess30 { get; set; }
        public int ActionsOverdueMore30 { get; set; }
    }

    /// <summary>
    /// Three independent counts; no relation between scheduled, completed and overdue is enforced
    /// here.
    /// </summary>
    public class ScheduledInspectionsData
    {
        public int InspectionsScheduled { get; set; }
        public int InspectionsCompleted { get; set; }
        public int InspectionsOverdue { get; set; }
    }

    /// <summary>
    /// One KPI row: six integer thresholds Rating_0 to Rating_5 sit beside Actual and Rating, which
    /// are strings, so the measured value and its rating are held as text rather than numbers.
    /// </summary>
    public class PlantHSEKPIData
    {
        public int SerialNumber { get; set; }
        public string KPIName { get; set; }
        public string Unit { get; set; }
        public int Rating_0 { get; set; }
        public int Rating_1 { get; set; }
        public int Rating_2 { get; set; }
        public int Rating_3 { get; set; }
        public int Rating_4 { get; set; }
        public int Rating_5 { get; set; }
        public string Actual { get; set; }
        public string Rating { get; set; }
    }

    /// <summary>
    /// SiteIds and SiteNames are two independent lists; nothing here ties their lengths or order
    /// together, and both are null until assigned.
    /// </summary>
    public class UserSiteAccess
    {
        public int UserId { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public List<int> SiteIds { get; set; }
        public List<string> SiteNames { get; set; }
        public string MimetoRole { get; set; }
    }

    /// <summary>
    /// UserEmail is a list of recipients while CcEmail is a single string; the week dates are
    /// strings, so their format is whatever the code that fills them writes.
    /// </summary>
    public class WeeklyReportNotification
    {
        public int UserId { get; set; }
        public List<string> UserEmail { get; set; }
        public int OrganisationId { get; set; }
        public string EmailBody { get; set; }
        public string OrganisationName { get; set; }
        public string CcEmail { get; set; }
        public string WeekStartDate { get; set; }
        public string WeekEndDate { get; set; }
        public string SiteName { get; set; }
    }

    /// <summary>
    /// Eight DateTime bounds for the report windows; none is validated or ordered here, and any
    /// left unset holds DateTime.MinValue.
    /// </summary>
    public class WeeklyReportPeriods
    {
        public DateTime WeekStart { get; set; }
        public DateTime WeekEnd { get; set; }
        public DateTime MonthStart { get; set; }
        public DateTime MonthEnd { get; set; }
        public DateTime YearStart { get; set; }
        public DateTime YearEnd { get; set; }
        public DateTime LastWeekStart { get; set; }
        public DateTime LastWeekEnd { get; set; }
    }

    public class WeeklyReportOrganisationData
    {
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Starts as an empty list, so it can be iterated even when no site has been added.
        /// </summary>
        public List<WeeklyReportSiteData> SitesData { get; set; } = new List<WeeklyReportSiteData>();
        /// <summary>
        /// Has no initialiser and stays null until totals are assigned.
        /// </summary>
        public WeeklyReportData OrganisationTotals { get; set; }
    }

    /// <summary>
    /// Groups every section of one site's weekly report; each section property is null until set.
    /// </summary>
    public class WeeklyReportSiteData
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }

        public SafetyAlertData SafetyAlerts { get; set; }
        public ActionTrackerData ActionTrackerData { get; set; }
        public TrainingData TrainingData { get; set; }
        public IndividualTrainingComplianceData IndividualTrainingCompliance { get; set; }
        public WorkPermitsData WorkPermits { get; set; }
        public OHCWalkinsData OHCWalkins { get; set; }

        public IncidentsData Incidents { get; set; }
        public IncidentRecommendationsData IncidentRecommendations { get; set; }
        public ScheduledInspectionsData ScheduledInspections { get; set; }
        public List<PlantHSEKPIData> PlantHSEKPIs { get; set; }

        /// <summary>
        /// Each site has its own periods property, separate from WeeklyReportContext.Periods, and
        /// nothing here keeps the two in step.
        /// </summary>
        public WeeklyReportPeriods ReportPeriods { get; set; }
    }

    public class UserWeeklyReportData
    {
        public int UserId { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public List<int> AccessibleSiteIds { get; set; }
        /// <summary>
        /// A single display string kept apart from AccessibleSiteIds; nothing here derives one from
        /// the other.
        /// </summary>
        public string SiteNamesDisplay { get; set; }

        // For regular users, aggregate across their accessible sites
        public WeeklyReportData AggregatedData { get; set; }
    }

    /// <summary>
    /// In this per-site container HSEKPIMetrics is a list whose elements each hold a whole
    /// site-keyed dictionary, unlike the single instance on AllOrganisationMetrics.
    /// </summary>
    public class SiteMetricsData
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }

        public SafetyAlertMetrics SafetyAlertMetrics { get; set; }
        public ActionTrackerMetrics ActionTrackerMetrics { get; set; }
        public TrainingMetrics TrainingMetrics { get; set; }
        public WorkPermitsMetrics WorkPermitsMetrics { get; set; }
        public OHCWalkinsMetrics OHCWalkinsMetrics { get; set; }

        public IncidentsMetrics IncidentsMetrics { get; set; }
        public InspectionsMetrics InspectionsMetrics { get; set; }
        public List<HSEKPIMetrics> HSEKPIMetrics { get; set; }
    }

    /// <summary>
    /// Wraps one dictionary that starts empty, so a lookup for a site with no KPIs needs
    /// TryGetValue or ContainsKey to avoid KeyNotFoundException.
    /// </summary>
    public class HSEKPIMetrics
    {
        // Key = SiteId, Value = List of KPIs for that site
        public Dictionary<int, List<PlantHSEKPIData>> SiteKPIs { get; set; } = new Dictionary<int, List<PlantHSEKPIData>>();
    }

    /// <summary>
    /// Organisation-wide metrics with no site key of their own; only HSEKPIMetrics separates values
    /// by site, through its dictionary.
    /// </summary>
    public class AllOrganisationMetrics
    {
        public SafetyAlertMetrics SafetyAlertMetrics { get; set; }
        public ActionTrackerMetrics ActionTrackerMetrics { get; set; } // For regular actions
        public ActionTrackerMetrics IncidentRecommendationsMetrics { get; set; } // For incident recommendations
        public TrainingMetrics TrainingMetrics { get; set; }
        public WorkPermitsMetrics WorkPermitsMetrics { get; set; }
        public OHCWalkinsMetrics OHCWalkinsMetrics { get; set; }
        public IncidentsMetrics IncidentsMetrics { get; set; }
        public InspectionsMetrics InspectionsMetrics { get; set; }
        public HSEKPIMetrics HSEKPIMetrics { get; set; }
    }

    /// <summary>
    /// One row per site, with SiteId telling which site the three counts belong to.
    /// </summary>
    public class SafetyAlertMetricsResult
    {
        public int SiteId { get; set; }
        public int LastWeekCount { get; set; }
        public int MTDCount { get; set; }
        public int YTDCount { get; set; }
    }

    /// <summary>
    /// Monthly counterpart of WeeklyReportPeriods, with a last-month window in place of a week;
    /// unset fields hold DateTime.MinValue.
    /// </summary>
    public class MonthlyReportPeriods
    {
        public DateTime MonthStart { get; set; }
        public DateTime MonthEnd { get; set; }
        public DateTime YearStart { get; set; }
        public DateTime YearEnd { get; set; }
        public DateTime LastMonthStart { get; set; }
        public DateTime LastMonthEnd { get; set; }
    }

    public class MonthlyReportOrganisationData
    {
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public List<SiteInfo> Sites { get; set; }
        public MonthlyMetricsData MetricsData { get; set; }
    }

    public class SiteInfo
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    /// <summary>
    /// Each section is a dictionary keyed by int, and none is initialised, so each stays null until
    /// built.
    /// </summary>
    public class MonthlyMetricsData
    {
        public Dictionary<int, SafetyAlertMetric> SafetyAlerts { get; set; }
        public Dictionary<int, ActionTrackerMetric> ActionTracker { get; set; }
        public Dictionary<int, TrainingMetric> Training { get; set; }
        public Dictionary<int, WorkPermitMetric> WorkPermits { get; set; }
        public Dictionary<int, OHCWalkinMetric> OHCWalkins { get; set; }
        public Dictionary<int, IncidentMetric> Incidents { get; set; }
        /// <summary>
        /// Reuses ActionTrackerMetric, so incident recommendations have the same five counts as
        /// regular actions.
        /// </summary>
        public Dictionary<int, ActionTrackerMetric> IncidentRecommendations { get; set; }
        public Dictionary<int, InspectionMetric> Inspections { get; set; }
        public Dictionary<int, List<HSEKPIItem>> HSEKPIs { get; set; }
        /// <summary>
        /// SafetyKaizenMetric holds only LastMonth and YTD, with no MTD value.
        /// </summary>
        public Dictionary<int, SafetyKaizenMetric> SafetyKaizenV2 { get; set; }
    }

    /// <summary>
    /// YTDTarget sits beside the actual counts; no comparison or percentage is computed here.
    /// </summary>
    public class SafetyAlertMetric
    {
        public int LastMonth { get; set; }
        public int MTD { get; set; }
        public int YTD { get; set; }
        public int YTDTarget { get; set; }
    }

    public class ActionTrackerMetric
    {
        public int TotalActions { get; set; }
        public int ActionsOpen { get; set; }
        public int ActionsClosed { get; set; }
        public int ActionsOverdue { get; set; }
        public int ActionsOverdue30Plus { get; set; }
    }

    /// <summary>
    /// The averages are stored values, not computed ones: 40 OnRoleHours across 5 trained people
    /// does not set OnRoleAverageHours to 8 here.
    /// </summary>
    public class TrainingMetric
    {
        public int OnRolePeopleTrained { get; set; }
        public double OnRoleHours { get; set; }
        public int OnRoleTotalPeople { get; set; }
        public int OnRolePeopleCompleted8Hrs { get; set; }
        public double OnRoleAverageHours { get; set; }

        public int OffRolePeopleTrained { get; set; }
        public double OffRoleHours { get; set; }
        public int OffRoleTotalPeople { get; set; }
        public int OffRolePeopleCompleted8Hrs { get; set; }
        public double OffRoleAverageHours { get; set; }
    }

    public class WorkPermitMetric
    {
        public int LastMonth { get; set; }
        public int MTD { get; set; }
        public int YTD { get; set; }
    }

    public class SafetyKaizenMetric
    {
        public int LastMonth { get; set; }
        public int YTD { get; set; }
    }

    public class OHCWalkinMetric
    {
        public int HealthIllness { get; set; }
        public int HealthReview { get; set; }
        public int NewJoineeCheckup { get; set; }
        public int WorkplaceInjury { get; set; }
    }

    /// <summary>
    /// Four categories, each with MTD, YTD and pending counts; unlike IncidentsData there is no
    /// last-period count.
    /// </summary>
    public class IncidentMetric
    {
        public int FirstAidOhcTreatedMtd { get; set; }
        public int FirstAidOhcTreatedYtd { get; set; }
        public int FirstAidOhcTreatedPending { get; set; }

        public int FirstAidHospitalTreatedMtd { get; set; }
        public int FirstAidHospitalTreatedYtd { get; set; }
        public int FirstAidHospitalTreatedPending { get; set; }

        public int ReportableAccidentMtd { get; set; }
        public int ReportableAccidentYtd { get; set; }
        public int ReportableAccidentPending { get; set; }

        public int FireOthersMtd { get; set; }
        public int FireOthersYtd { get; set; }
        public int FireOthersPending { get; set; }
    }

    public class InspectionMetric
    {
        public int Scheduled { get; set; }
        public int Completed { get; set; }
        public int Overdue { get; set; }
    }

    /// <summary>
    /// Like WeeklyReportNotification, but adds EmailType and Month as strings and has no CC, week
    /// or site fields.
    /// </summary>
    public class MonthlyReportNotification
    {
        public int UserId { get; set; }
        public List<string> UserEmail { get; set; }
        public int OrganisationId { get; set; }
        public string EmailBody { get; set; }
        public string EmailType { get; set; }
        public string Month { get; set; }
    }

    public class OrganisationSettingsDBO
    {
        public int OrganisationId { get; set; }
        public string AdditionalSettings { get; set; }
    }
    public class UserDashboardDuplicateDTO
    {
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public int RecordCount { get; set; }
    }
    /// <summary>
    /// PageFlags and PtwPreferences are plain strings here, while OrganisationAuditLogDTO holds
    /// PtwPreferences as a typed object.
    /// </summary>
    public class DashboardOrganisationPreferencesDBO
    {
        public int OrgId { get; set; }
        public string PageFlags { get; set; }
        public string PtwPreferences { get; set; }
    }
    public class OrganisationFromConfig
    {
        public string FromEmail { get; set; }
        public string FromName { get; set; }
    }
    public class OrganisationSubDomainDBO
    {
        public int OrganisationId { get; set; }
        public string SubDomain { get; set; }
    }
    /// <summary>
    /// Bundles the inputs for one organisation's weekly run; TestingRecipientEmails starts empty,
    /// while RegularUsers, EmailConfig and Periods start null.
    /// </summary>
    public class WeeklyReportContext
    {
        public WeeklyReportOrganisationData OrganisationData { get; set; }
        public List<UserSiteAccess> RegularUsers { get; set; }
        public List<string> TestingRecipientEmails { get; set; } = new List<string>();
        public string EhsHeadEmail { get; set; }
        public SummaryEmailConfig EmailConfig { get; set; }

        public WeeklyReportPeriods Periods { get; set; }
    }

    /// <summary>
    /// Three independent flags; nothing prevents several being true at once, or all of them false.
    /// </summary>
    public class TimePeriodFlags
    {
        public bool IsLastWeek { get; set; }
        public bool IsMtd { get; set; }
        public bool IsYtd { get; set; }
    }
    public class UserOrgRoleMap
    {
        public int OrganisationId { get; set; }
        public int RoleId { get; set; }
    }
    public class OrgTimeZoneDto
    {
        public int OrgId { get; set; }
        public string TimeZone { get; set; }
    }
    /// <summary>
    /// Adds a non-nullable KpiMasterId that reads 0 if never set, whereas SiteKpiMasterMapping
    /// allows null.
    /// </summary>
    public class PlantKpiFlatDtoWithMasterId : PlantKpiFlatDTO
    {
        public int KpiMasterId { get; set; }
    }
    #region Monthly HSE View Report
    public class SiteKpiMasterMapping
    {
        public int SiteId { get; set; }
        /// <summary>
        /// Nullable, so a site can be recorded with no KPI master and readers must handle null.
        /// </summary>
        public int? KpiMasterId { get; set; }
    }
    #endregion
    public class EmailNotificationSubjectConfig
    {
        public int StatusId { get; set; }
        public string Subject { get; set; }
    }
    /// <summary>
    /// An audit snapshot in which OrganisationId and the enable flags are strings rather than int
    /// or bool; Packages and OrganisationModules start empty.
    /// </summary>
    public class OrganisationAuditLogDTO
    {
        public string OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public string OrganisationType { get; set; }


        public string EnabledPayments { get; set; }
        public string EnableSMSNotifications { get; set; }
        public string EnableCallOut { get; set; }
        public PtwPreferences PtwPreferences { get; set; }
        public List<PackageDBO> Packages { get; set; } = new List<PackageDBO>();
        public Dictionary<string, int> OrganisationModules { get; set; } = new Dictionary<string, int>();
        
    }
    public class PageFlagsAuditDTO
    {
        public Dictionary<string, string> PageFlags { get; set; }
    }
    /// <summary>
    /// The creation fields are non-nullable while ModifiedOn and ModifiedBy are nullable, so a row
    /// that was never modified keeps them null.
    /// </summary>
    public class OrganisationHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public string Comments { get; set; }
        public System.DateTime CreatedOn { get; set; }
        public System.DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public int CommentedBy { get; set; }
        public string CommentedByDisplayName { get; set; }
    }

    /// <summary>
    /// The flag descriptions are kept as raw JSON text in a single string.
    /// </summary>
    public class ModuleFlagDescriptionDBO
    {
        public int Id { get; set; }
        public string ModuleFlagDescriptionJson { get; set; }
    }
    /// <summary>
    /// Starts empty, so callers get an empty dictionary rather than null when no descriptions are
    /// added.
    /// </summary>
    public class ModuleFlagDescriptionResponse
    {
        public Dictionary<string, string> FlagDescriptions { get; set; } = new Dictionary<string, string>();
    }
    /// <summary>
    /// Status is a plain int here, whereas OrganisationHistoryDBO uses RecordStatus.
    /// </summary>
    public class SiteAssociationCleanupDBO
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        public int LocationId { get; set; }
        public int Status { get; set; }
    }

    public class SiteAssociationMigrationDBO
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public int SiteId { get; set; }
    }
    /// <summary>
    /// ModulePreferences has no initialiser and is null until assigned.
    /// </summary>
    public class UpdateOrganisationPreferencesDTO
    {
        public int OrgId { get; set; }
        public List<Modules> ModulePreferences { get; set; }
    }
}
