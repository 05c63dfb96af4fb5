/*
 * Describes the employee and plant KPI masters at every step: the requests that create, change,
 * filter and report on them, the rows they are stored in, and the answers built for grids,
 * dropdowns, ratings, dashboards and daily or monthly site counts. A master owns KPI lines, one
 * per lookup, each with an expected number and, for plant masters, six rating thresholds. It links
 * to sites, and an employee master also to roles, through rows that share KpiMasterLinkDBO's audit
 * fields. Several answers come as a flat form, one row per site, lookup or day, beside a nested
 * form that groups the same fields by KPI or by user.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // The employee (user) and plant (site) KPI masters, their lookups, reports and site counts as
    // EmployeeKpiController/EmployeeKpiBLL send, read and return them; only the members read or
    // written there.

    #region Requests

    /// <summary>A new employee KPI master: name, period, expected numbers, sites and roles.</summary>
    public class UserKpiMasterRequestDTO
    {
        public string KpiMasterName { get; set; }
        /// <summary>
        /// StartDate and EndDate are not nullable, so a request that leaves one out holds
        /// DateTime's minimum value instead of null.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Each entry pairs a lookup id with the number expected for it; this list and the two id
        /// lists stay null when a request omits them.
        /// </summary>
        public List<UserKpiMasterExpectedNumberDTO> ExpectedNumbers { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> RoleIds { get; set; }
    }

    /// <summary>
    /// One KPI line of a new employee master, keyed by UserKpiMasterLookupId.
    /// </summary>
    public class UserKpiMasterExpectedNumberDTO
    {
        public int UserKpiMasterLookupId { get; set; }
        public int ExpectedNumber { get; set; }
    }

    /// <summary>
    /// A change to an employee KPI master; sites and roles are replaced only when their Replace
    /// flag is set, the expected numbers only when given.
    /// </summary>
    public class UserKpiMasterUpdateDTO : UserKpiMasterRequestDTO
    {
        /// <summary>
        /// Inherits every field of UserKpiMasterRequestDTO, so expected numbers, sites and roles
        /// arrive under the same names as on create; both Replace flags are false when omitted.
        /// </summary>
        public bool ReplaceSites { get; set; }
        public bool ReplaceRoles { get; set; }
        /// <summary>
        /// MasterTitle, MasterDescription and PlantKpiMasterId correspond to Title, Description and
        /// PlantKpiMasterId on UserKpiMasterDBO.
        /// </summary>
        public string MasterTitle { get; set; }
        public string MasterDescription { get; set; }
        public int? PlantKpiMasterId { get; set; }
        /// <summary>
        /// A second set of lines next to the inherited ExpectedNumbers, each with a lookup id, a
        /// whole-number value and a unit string.
        /// </summary>
        public List<UserKpiMasterConfigRequestDTO> MasterConfigs { get; set; }
    }

    /// <summary>
    /// Value holds whole numbers only, and Unit is free text.
    /// </summary>
    public class UserKpiMasterConfigRequestDTO
    {
        public int MasterLookupId { get; set; }
        public int Value { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>
    /// The same fields as UserKpiMasterRequestDTO without roles, declared on its own rather than
    /// inheriting, with lines of type PlantKpiMasterExpectedNumberDTO.
    /// </summary>
    public class PlantKpiMasterRequestDTO
    {
        public string KpiMasterName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<PlantKpiMasterExpectedNumberDTO> ExpectedNumbers { get; set; }
        public List<int> SiteIds { get; set; }
    }

    /// <summary>
    /// One KPI line of a new plant master, keyed by PlantKpiMasterLookupId.
    /// </summary>
    public class PlantKpiMasterExpectedNumberDTO
    {
        public int PlantKpiMasterLookupId { get; set; }
        public int ExpectedNumber { get; set; }
    }

    /// <summary>A plant KPI master's new name, period, rating thresholds per lookup and sites.</summary>
    public class PlantKpiMasterUpdateDTO
    {
        public string KpiMasterName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Under the same ExpectedNumbers name as on create, this list holds
        /// PlantKpiMasterRatingDTO lines with thresholds rather than expected numbers.
        /// </summary>
        public List<PlantKpiMasterRatingDTO> ExpectedNumbers { get; set; }
        public List<int> SiteIds { get; set; }
    }

    /// <summary>
    /// One lookup's unit and six whole-number thresholds, Rating0 to Rating5, named as on
    /// PlantKpiMasterConfigDBO.
    /// </summary>
    public class PlantKpiMasterRatingDTO
    {
        public int MasterLookupId { get; set; }
        public string Unit { get; set; }
        public int Rating0 { get; set; }
        public int Rating1 { get; set; }
        public int Rating2 { get; set; }
        public int Rating3 { get; set; }
        public int Rating4 { get; set; }
        public int Rating5 { get; set; }
    }

    /// <summary>A page of KPI masters, optionally by name and by creation date.</summary>
    public class UserKpiMasterFilterDTO
    {
        /// <summary>
        /// The initialisers give page 1 and a limit of 10 when a request leaves these out; a sent
        /// value replaces them.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageLimit { get; set; } = 10;
        public string SearchText { get; set; }
        /// <summary>
        /// Both dates are nullable, so either can be left out as null.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    /// <summary>
    /// Same fields and defaults as UserKpiMasterFilterDTO, under a name of its own for plant
    /// masters.
    /// </summary>
    public class PlantKpiMasterFilterDTO : UserKpiMasterFilterDTO
    {
    }

    /// <summary>The plant KPI report's sites (all of them when empty) and optional master and period.</summary>
    public class PlantSiteReport
    {
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// KpiMasterId and both dates are nullable and may be left unset.
        /// </summary>
        public int? KpiMasterId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    /// <summary>
    /// Adds nothing to PlantSiteReport.
    /// </summary>
    public class ExportPlantSiteReport : PlantSiteReport
    {
    }

    /// <summary>KPI masters for a dropdown: all, or only the active ones in their period.</summary>
    public class KpiDropdownFilter
    {
        /// <summary>
        /// IsActive is false when a request omits it.
        /// </summary>
        public bool IsActive { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// SiteId and UserId are lists despite their singular names, and KpiMasterId is nullable.
    /// </summary>
    public class EmployeeKpiRatingFilter
    {
        public int? KpiMasterId { get; set; }
        public List<int> SiteId { get; set; }
        public List<int> UserId { get; set; }
    }

    /// <summary>The employee KPI export's filter and the columns asked for, in order.</summary>
    public class ExportEmployeeKpiRatingFilter : EmployeeKpiRatingFilter
    {
        /// <summary>
        /// Starts as an empty list, so Column is never null unless a request sends null for it.
        /// </summary>
        public List<string> Column { get; set; } = new List<string>();
    }

    /// <summary>
    /// Carries only the site ids.
    /// </summary>
    public class PlantKpiDashboardRequest
    {
        public List<int> SiteIds { get; set; }
    }

    /// <summary>
    /// KpiId is a list, so several KPIs can be asked for at once alongside several sites.
    /// </summary>
    public class PlantKpiAverageReportFilterDto
    {
        public List<int> KpiId { get; set; }
        public List<int> SiteIds { get; set; }
    }

    /// <summary>A user's achieved number for one lookup of a KPI master, entered by hand.</summary>
    public class KpiManualLookupDTO
    {
        public int KpiMasterId { get; set; }
        /// <summary>
        /// Named LookupUpId here but LookupId on PlantKpiManualLookupDTO.
        /// </summary>
        public int LookupUpId { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Decimal, so fractional achieved numbers fit, unlike the int on PlantKpiManualLookupDTO.
        /// </summary>
        public decimal AchievedNumber { get; set; }
    }

    /// <summary>A site's achieved number for one lookup of a plant KPI master, entered by hand.</summary>
    public class PlantKpiManualLookupDTO
    {
        public int KpiMasterId { get; set; }
        public int LookupId { get; set; }
        public int SiteId { get; set; }
        /// <summary>
        /// An int, so only whole achieved numbers fit here.
        /// </summary>
        public int AchievedNumber { get; set; }
    }

    /// <summary>
    /// One site and a list of lookups over a date range whose two ends are not nullable.
    /// </summary>
    public class DailySiteKpiDataFilterDTO
    {
        public int OrgId { get; set; }
        public int SiteId { get; set; }
        public List<int> KpiLookupIds { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    /// <summary>
    /// Changes for a single site of one organisation, with the changed entries in Items.
    /// </summary>
    public class DailySiteKpiUpdateDTO
    {
        public int OrgId { get; set; }
        public int SiteId { get; set; }
        public List<DailySiteKpiUpdateItemDTO> Items { get; set; }
    }

    /// <summary>
    /// Unlike the daily filter, this takes several sites at once and is bounded by FromMonth and
    /// ToMonth.
    /// </summary>
    public class MonthlySiteKpiDataFilterDTO
    {
        public int OrgId { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> KpiLookupIds { get; set; }
        public DateTime FromMonth { get; set; }
        public DateTime ToMonth { get; set; }
    }

    /// <summary>
    /// Only OrgId sits at this level, unlike DailySiteKpiUpdateDTO, which also fixes one SiteId.
    /// </summary>
    public class MonthlySiteKpiUpdateDTO
    {
        public int OrgId { get; set; }
        public List<MonthlySiteKpiUpdateItemDTO> Items { get; set; }
    }

    #endregion

    #region Rows

    /// <summary>An employee KPI master (user_kpi_master).</summary>
    public class UserKpiMasterDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string KpiMasterName { get; set; }
        /// <summary>
        /// MasterUid is a string kept beside the int Id.
        /// </summary>
        public string MasterUid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so an employee master need not point at a plant master.
        /// </summary>
        public int? PlantKpiMasterId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>A link of a KPI master to a site or role.</summary>
    public class KpiMasterLinkDBO
    {
        public int KpiMasterId { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// ModifiedOn and ModifiedBy are nullable here, unlike on the master rows, so a link can
        /// carry no modification.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// A site link of an employee master: KpiMasterLinkDBO's fields plus SiteId.
    /// </summary>
    public class UserKpiMasterSitesDBO : KpiMasterLinkDBO
    {
        public int SiteId { get; set; }
    }

    /// <summary>
    /// A role link of an employee master: KpiMasterLinkDBO's fields plus RoleId.
    /// </summary>
    public class UserKpiMasterRolesDBO : KpiMasterLinkDBO
    {
        public int RoleId { get; set; }
    }

    /// <summary>A plant KPI master (plant_kpi_master).</summary>
    public class PlantKpiMasterDBO : UserKpiMasterDBO
    {
    }

    /// <summary>One lookup line of a plant KPI master (plant_kpi_master_config).</summary>
    public class PlantKpiMasterConfigDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int PlantKpiMasterId { get; set; }
        public int PlantKpiMasterLookupId { get; set; }
        /// <summary>
        /// ExpectedNumber sits beside the six thresholds, so one row holds both kinds of line
        /// value.
        /// </summary>
        public int ExpectedNumber { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Rating0 to Rating5 take whole numbers only.
        /// </summary>
        public int Rating0 { get; set; }
        public int Rating1 { get; set; }
        public int Rating2 { get; set; }
        public int Rating3 { get; set; }
        public int Rating4 { get; set; }
        public int Rating5 { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Inherits SiteId and the link fields, so a plant site link has the same shape as an employee
    /// one.
    /// </summary>
    public class PlantKpiMasterSitesDBO : UserKpiMasterSitesDBO
    {
    }

    /// <summary>One KPI row of a site (site_kpis).</summary>
    public class SiteKpiDBO
    {
        public int SiteId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Holds both the config line id and that line's lookup id.
        /// </summary>
        public int PlantKpiMasterConfigId { get; set; }
        public int PlantKpiMasterLookupId { get; set; }
        /// <summary>
        /// StartDate and EndDate are not nullable, so every row carries a full period.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    #endregion

    #region Answers

    /// <summary>
    /// A KPI lookup with its unit as text; MimetoModuleId and CategoryId are nullable.
    /// </summary>
    public class UserKpiLookupDTO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public int? MimetoModuleId { get; set; }
        public int? CategoryId { get; set; }
    }

    /// <summary>A KPI master with its sites and KPI lines (and roles, for an employee master).</summary>
    public class PlantKpiMasterDetailsDTO
    {
        public int Id { get; set; }
        public string KpiMasterName { get; set; }
        public string MasterUid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<UserKpiMasterSiteDTO> Sites { get; set; }
        /// <summary>
        /// Its lines carry unit, expected number and thresholds through PlantKpiConfigDTO.
        /// </summary>
        public List<PlantKpiConfigDTO> Config { get; set; }
    }

    /// <summary>
    /// The employee counterpart adds Roles, and its lines, of type UserKpiConfigDTO, have no
    /// thresholds.
    /// </summary>
    public class UserKpiMasterDetailsDTO
    {
        public int Id { get; set; }
        public string KpiMasterName { get; set; }
        public string MasterUid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<UserKpiMasterSiteDTO> Sites { get; set; }
        public List<UserKpiMasterRoleDTO> Roles { get; set; }
        public List<UserKpiConfigDTO> Config { get; set; }
    }

    /// <summary>
    /// Each site entry repeats KpiMasterId beside the site's id and name.
    /// </summary>
    public class UserKpiMasterSiteDTO
    {
        public int KpiMasterId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    /// <summary>
    /// Each role entry repeats KpiMasterId beside the role's id and name.
    /// </summary>
    public class UserKpiMasterRoleDTO
    {
        public int KpiMasterId { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
    }

    /// <summary>One KPI line of an employee KPI master: the lookup, its unit and expected number.</summary>
    public class UserKpiConfigDTO
    {
        public int LookupId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Unit is the nullable enum KpiUnitType here, while the other KPI types keep the unit as a
        /// string.
        /// </summary>
        public KpiUnitType? Unit { get; set; }
        public int ExpectedNumber { get; set; }
    }

    /// <summary>A plant KPI lookup with the rating thresholds its master line gives it.</summary>
    public class PlantKpiLineDTO
    {
        public int LookupId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// These names carry an underscore, unlike Rating0 to Rating5 on PlantKpiMasterConfigDBO
        /// and PlantKpiMasterRatingDTO, so copying that matches properties by name will not pair
        /// them.
        /// </summary>
        public int Rating_0 { get; set; }
        public int Rating_1 { get; set; }
        public int Rating_2 { get; set; }
        public int Rating_3 { get; set; }
        public int Rating_4 { get; set; }
        public int Rating_5 { get; set; }
    }

    /// <summary>One KPI line of a plant KPI master with its rating thresholds.</summary>
    public class PlantKpiConfigDTO : PlantKpiLineDTO
    {
        /// <summary>
        /// Adds the unit string and expected number to the lookup and thresholds it inherits.
        /// </summary>
        public string Unit { get; set; }
        public int ExpectedNumber { get; set; }
    }

    /// <summary>One row of a KPI master grid.</summary>
    public class KpiMasterGridDTO
    {
        public int Id { get; set; }
        public string KpiMasterName { get; set; }
        public string MasterUid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// CreatedByName carries the creator's name rather than an id.
        /// </summary>
        public string CreatedByName { get; set; }
        /// <summary>
        /// Sites and Roles are names only, as strings, with no ids.
        /// </summary>
        public List<string> Sites { get; set; }
        public List<string> Roles { get; set; }
    }

    /// <summary>
    /// Carries only a master's id and name.
    /// </summary>
    public class KpiMasterDropdownDTO
    {
        public int Id { get; set; }
        public string KpiMasterName { get; set; }
    }

    /// <summary>
    /// A user as an id and a name only.
    /// </summary>
    public class KpiUserDropdownDTO
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>One achieved KPI of a user under an employee KPI master, with the user's overall rating.</summary>
    public class EmployeeKpiRatingDTO
    {
        public int UserKpiMasterId { get; set; }
        public string UserKpiMasterName { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Every row of one user holds that user's overall rating; its per-user fields match
        /// UserKpiRatingSummary and its per-lookup fields match KpiRatings.
        /// </summary>
        public decimal? OverallRating { get; set; }
        public int LookupId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// AchievedNumber and Rating are nullable and may be null on a row.
        /// </summary>
        public decimal? AchievedNumber { get; set; }
        public decimal? Rating { get; set; }
    }

    /// <summary>
    /// One employee master's ratings, with its KPI lines given once in Config and the per-user
    /// results in Summary.
    /// </summary>
    public class UserKpiRatingResultDto
    {
        public int UserKpiMasterId { get; set; }
        public string UserKpiMasterName { get; set; }
        public List<UserKpiConfigDTO> Config { get; set; }
        public List<UserKpiRatingSummary> Summary { get; set; }
    }

    /// <summary>
    /// One user's overall rating, site names and per-lookup ratings.
    /// </summary>
    public class UserKpiRatingSummary
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public decimal? OverallRating { get; set; }
        public List<string> SiteNames { get; set; }
        public List<KpiRatings> Ratings { get; set; }
    }

    /// <summary>
    /// An achieved number and a rating for one lookup, both nullable.
    /// </summary>
    public class KpiRatings
    {
        public int LookupId { get; set; }
        public string Description { get; set; }
        public decimal? AchievedNumber { get; set; }
        public decimal? Rating { get; set; }
    }

    /// <summary>One plant KPI of a site on the dashboard: its achieved number and rating.</summary>
    public class PlantKpiDashboardDTO
    {
        public int LookupId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Unit is text, and both achieved values are nullable.
        /// </summary>
        public string Unit { get; set; }
        public decimal? AchievedNumber { get; set; }
        public decimal? AchievedRating { get; set; }
    }

    /// <summary>
    /// A site name with a non-nullable average rating.
    /// </summary>
    public class SiteKpiAverageDTO
    {
        public string SiteName { get; set; }
        public decimal AverageRating { get; set; }
    }

    /// <summary>
    /// A lookup's thresholds, with each site's achieved number and rating in Sites.
    /// </summary>
    public class PlantKpiSummaryDTO : PlantKpiLineDTO
    {
        public List<PlantKpiSiteDTO> Sites { get; set; }
    }

    /// <summary>
    /// Achieved values are nullable here, unlike on PlantKpiSiteResponseDTO.
    /// </summary>
    public class PlantKpiSiteDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal? AchievedNumber { get; set; }
        public decimal? AchievedRating { get; set; }
    }

    /// <summary>
    /// Adds the unit, the period, an IsManual flag and per-site results to the inherited lookup and
    /// thresholds.
    /// </summary>
    public class PlantKpiReportDTO : PlantKpiLineDTO
    {
        public string Unit { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsManual { get; set; }
        public List<PlantKpiSiteResponseDTO> Sites { get; set; }
    }

    /// <summary>
    /// Achieved values are non-nullable decimals, so they are 0 when never set.
    /// </summary>
    public class PlantKpiSiteResponseDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal AchievedNumber { get; set; }
        public decimal AchievedRating { get; set; }
    }

    /// <summary>The average rating of one plant KPI at one site.</summary>
    public class PlantKpiAverageFlatDto
    {
        /// <summary>
        /// A flat row whose KpiId and KpiName match PlantKpiAverageKpiDto and whose site fields
        /// match PlantKpiSiteAverageDto.
        /// </summary>
        public int KpiId { get; set; }
        public string KpiName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public decimal AverageRating { get; set; }
    }

    /// <summary>
    /// Wraps the KPI list in one object under KPIs.
    /// </summary>
    public class PlantKpiAverageReportResponseDto
    {
        public List<PlantKpiAverageKpiDto> KPIs { get; set; }
    }

    /// <summary>
    /// One KPI, with one average per site in SiteRatings.
    /// </summary>
    public class PlantKpiAverageKpiDto
    {
        public int KpiId { get; set; }
        public string KpiName { get; set; }
        public List<PlantKpiSiteAverageDto> SiteRatings { get; set; }
    }

    public class PlantKpiSiteAverageDto
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public decimal AverageRating { get; set; }
    }

    /// <summary>The count of one plant KPI lookup at one site on one day.</summary>
    public class DailySiteKpiFlatDTO
    {
        public int KpiLookupId { get; set; }
        public string KpiLookupName { get; set; }
        /// <summary>
        /// KpiDate matches Date on DailySiteKpiItemDTO, and Day is text kept beside it.
        /// </summary>
        public DateTime KpiDate { get; set; }
        public string Day { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// One day's count for a lookup, without the lookup fields.
    /// </summary>
    public class DailySiteKpiItemDTO
    {
        public DateTime Date { get; set; }
        public string Day { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// One lookup with its daily items, and a TotalCount kept as a separate field.
    /// </summary>
    public class DailySiteKpiResponseDTO
    {
        public int KpiLookupId { get; set; }
        public string KpiLookupName { get; set; }
        public int TotalCount { get; set; }
        public List<DailySiteKpiItemDTO> Data { get; set; }
    }

    /// <summary>
    /// Repeats the organisation, site and date range beside the per-lookup results.
    /// </summary>
    public class DailySiteKpiBatchResponseDTO
    {
        public int OrgId { get; set; }
        public int SiteId { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public List<DailySiteKpiResponseDTO> Kpis { get; set; }
    }

    /// <summary>The count of one plant KPI lookup at one site in one month (its first day).</summary>
    public class MonthlySiteKpiFlatDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int KpiLookupId { get; set; }
        public string KpiLookupName { get; set; }
        public DateTime MonthDate { get; set; }
        /// <summary>
        /// Count is a decimal here, while the daily counts are ints.
        /// </summary>
        public decimal Count { get; set; }
    }

    #endregion

    public partial class UserKpiMasterConfigDBO
    {
        /// <summary>
        /// An expected number with audit fields and RecordStatus.
        /// </summary>
        public int ExpectedNumber { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public partial class PlantKpiDBO
    {
        public bool IsDailyComputed { get; set; }
    }

    public partial class UserKpiFlatDTO
    {
        /// <summary>
        /// IsManual, as on PlantKpiReportDTO, is false when unset.
        /// </summary>
        public bool IsManual { get; set; }
    }
}
