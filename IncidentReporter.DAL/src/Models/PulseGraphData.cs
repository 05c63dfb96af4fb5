/*
 * Holds the records behind dashboard charts. Many come in pairs: a flat row type with one count
 * per site or month and category, and a grouped type that holds a list of those counts under one
 * key. Building the grouped form from the rows is left to the code that uses them. The sealed
 * types can't be subclassed. List fields are null unless set, except
 * IncidentsComparisonSiteDTO.DataCount, which starts empty.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Groups IncidentsCategoryDTO counts under one Month string. An IncidentsRawDTO row carries
    /// the same Month plus one category count.
    /// </summary>
    public class IncidentsByMonthDTO
    {
        public string Month { get; set; }
        public List<IncidentsCategoryDTO> DataCount { get; set; }
    }

    public class IncidentsCategoryDTO
    {
        public int IncidentCategoryId { get; set; }
        public string IncidentCategoryName { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// One flat row per month and category. For example, rows ("Jan", 1, 4) and ("Jan", 2, 6)
    /// belong under one IncidentsByMonthDTO with Month "Jan" and two DataCount entries.
    /// </summary>
    public class IncidentsRawDTO
    {
        public string Month { get; set; }
        public int IncidentCategoryId { get; set; }
        public string IncidentCategoryName { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Holds only ids and a count, with no names.
    /// </summary>
    public class SafetyAlertSiteComparisonResult
    {
        public int SiteId { get; set; }
        public int TicketCategoryId { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Groups InspectionMonthDataDTO entries under one site. InspectionMonthRowDTO holds the same
    /// site fields plus one Month, Year and Count.
    /// </summary>
    public class InspectionsCompletedBySitesDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public List<InspectionMonthDataDTO> DataCount { get; set; }
    }

    public class InspectionMonthDataDTO
    {
        public string Month { get; set; }
        public int Year { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// One flat row per site, month and year.
    /// </summary>
    public class InspectionMonthRowDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string Month { get; set; }
        public int Year {  get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Has the same fields as DaysSinceIncidentReportDTO, but the two are separate types with no
    /// shared base.
    /// </summary>
    public class DaysSinceSafetyAlertDTO
    {
        public int IncidentTypeId { get; set; }
        public string IncidentTypeName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        /// <summary>
        /// A plain int count of days, 0 by default.
        /// </summary>
        public int DaysSinceIncidentsReported { get; set; }
    }

    /// <summary>
    /// One flat row per site and status. Its fields minus the site ones match
    /// InspectionStatusCountDTO, the entry type of InspectionByStatusesSiteDTO.DataCount.
    /// </summary>
    public class InspectionStatusCountRowDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int InspectionStatusId { get; set; }
        public string InspectionStatusName { get; set; }
        public int Count { get; set; }
    }

    public class InspectionStatusCountDTO
    {
        public int InspectionStatusId { get; set; }
        public string InspectionStatusName { get; set; }
        public int Count { get; set; }
    }

    public class InspectionByStatusesSiteDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public List<InspectionStatusCountDTO> DataCount { get; set; }
    }

    /// <summary>
    /// Identical in fields to DaysSinceSafetyAlertDTO.
    /// </summary>
    public class DaysSinceIncidentReportDTO
    {
        public int IncidentTypeId { get; set; }
        public string IncidentTypeName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int DaysSinceIncidentsReported { get; set; }
    }
    public class IncidentCategoryCountDTO
    {
        public int IncidentCategoryId { get; set; }
        public string IncidentCategoryName { get; set; }
        public int Count { get; set; }
    }
    /// <summary>
    /// Groups category counts per site. For example, two IncidentsComparisonRowDTO rows for SiteId
    /// 3 with categories 1 and 2 and counts 4 and 6 fit into one entry here with two DataCount
    /// items.
    /// </summary>
    public class IncidentsComparisonSiteDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }

        /// <summary>
        /// Starts as an empty list, so items can be added without creating it first.
        /// </summary>
        public List<IncidentCategoryCountDTO> DataCount { get; set; }
            = new List<IncidentCategoryCountDTO>();
    }
    public class IncidentsComparisonRowDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int IncidentCategoryId { get; set; }
        public string IncidentCategoryName { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// The row has no status name, unlike PtwStatusCountDTO, so names must come from somewhere else
    /// when rows are grouped into PtwByStatusesSiteDTO.
    /// </summary>
    public sealed class PtwStatusCountRowDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int PtwStatusId { get; set; }          
        public int Count { get; set; }
    }

    public sealed class PtwStatusCountDTO
    {
        public int PtwStatusId { get; set; }           
        public string PtwStatusName { get; set; }
        public int Count { get; set; }
    }

    public sealed class PtwByStatusesSiteDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public List<PtwStatusCountDTO> DataCount { get; set; }
    }

    /// <summary>
    /// Pairs a category id with its name.
    /// </summary>
    public class IncidentMangementCategoryDBO
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
    }

    /// <summary>
    /// Month and year are numbers here, where other month DTOs use a Month string.
    /// </summary>
    public class IncidentCategoryMonthResult
    {
        public int IncidentCategoryId { get; set; }
        public int MonthNum { get; set; }
        public int YearNum { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Uses TicketCategoryId, and SafetyAlertCategoryMonthResult refers to the same kind of value
    /// as SafetyAlertCategoryId.
    /// </summary>
    public class SafetyAlertCategoryDBO
    {
        public int TicketCategoryId { get; set; }
        public string TicketCategoryName { get; set; }
    }

    public class SafetyAlertCategoryMonthResult
    {
        public int SafetyAlertCategoryId { get; set; }
        public int MonthNum { get; set; }
        public int YearNum { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// TotalPtws is its own field. Nothing here computes it from the other four counts.
    /// </summary>
    public sealed class PtwCountsDto
    {
        public int LivePtws { get; set; }
        public int PendingPtws { get; set; }
        public int RequestedPtws { get; set; }
        public int AbandonedPtws { get; set; }
        public int TotalPtws { get; set; }
        public string SiteName { get; set; }
        public int SiteId { get; set; }
    }

    /// <summary>
    /// Groups per-site remark counts under one quarter label and a year.
    /// </summary>
    public class AuditQuarterWiseRemarksResponseDto
    {
        public string Quarter { get; set; }
        public int Year { get; set; }
        public List<AuditSiteRemarksCountDto> AuditCounts { get; set; }
    }

    /// <summary>
    /// One count per rating bucket for a site. Each count is a plain int and is 0 when not set.
    /// </summary>
    public class AuditSiteRemarksCountDto
    {
        public int Good { get; set; }
        public int Poor { get; set; }
        public int VeryGood { get; set; }
        public int Excellent { get; set; }
        public int Average { get; set; }
        public string SiteName { get; set; }
        public int SiteId { get; set; }
    }
}
