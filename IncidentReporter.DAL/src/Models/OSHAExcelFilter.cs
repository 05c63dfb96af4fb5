/*
 * Holds a set of filter and detail records. OSHAExcelFilter takes an organisation id string and a
 * date range. OrganisationDetailsDBO lists site and division ids for a user and an organisation.
 * DashboardTicketCountFilters extends DashboardCountFilters with category, site, module, status,
 * search and date filters. MultiDashboardCountFilters extends that with more ids and a request id.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class OSHAExcelFilter
    {        
        public string OrganisationId { get; set; }
        /// <summary>
        /// Not nullable: an unset date is DateTime.MinValue, not null.
        /// </summary>
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    public class OrganisationDetailsDBO
    {
        public List<int> UserSiteIds { get; set; }
        /// <summary>
        /// Division and organisation ids are unsigned, so negative values can't be stored.
        /// UserSiteIds is a List of int, so the lists use different element types.
        /// </summary>
        public List<uint> UserDivisionIds { get; set; }
        public uint CompanyId { get; set; }
        public List<uint> OrgSiteIds { get; set; }
        public List<uint> OrgDivisionIds { get; set; }
    }

    public class DashboardTicketCountFilters : DashboardCountFilters
    {
        public List<int> CategoryId { get; set; }
        /// <summary>
        /// Sites, Modules and Statuses are comma-separated id lists, e.g. "3,7".
        /// </summary>
        public string Sites { get; set; }
        public string Modules { get; set; }
        public string Statuses { get; set; }
        /// <summary>
        /// Like Sites, Modules and Statuses, this is a string rather than a list.
        /// </summary>
        public string ModuleViewTypes { get; set; }
        public string Search { get; set; }
        /// <summary>
        /// Both ends are nullable, so either side of the range can be left open.
        /// </summary>
        public DateTime? ReportedDateFrom { get; set; }
        public DateTime? ReportedDateTo { get; set; }
        public string Lang { get; set; }
        public int? RequestingUserId { get; set; }
    }

    /// <summary>
    /// Has two site fields: the inherited comma-separated Sites string and this SiteIds list. Both
    /// can be set at once.
    /// </summary>
    public class MultiDashboardCountFilters : DashboardTicketCountFilters
    {
        public List<int> SiteIds { get; set; }
        public List<int> IndividualIncidentCategoryIds { get; set; }
        public int? CurrentUserId { get; set; }
        /// <summary>
        /// A plain int, so it is 0 when not given.
        /// </summary>
        public int ExcludeStatusId { get; set; }         
        public string RequestId { get; set; }
        public int? Type { get; set; }
        public int? UserId { get; set; }
    }
}
