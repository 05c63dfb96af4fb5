/*
 * Models one row of an investigation list, with ids and names for its incident, site, category,
 * department, area and creator, its status names and position, and who it is pending with.
 * ExportFilter extends the list filter with the columns to export.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationResponseDBO
    {
        public int Id { get; set; }
        public string InvestigationUid { get; set; }
        public int IncidentId { get; set; }
        public string IncidentUid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int InvestigationCategoryId { get; set; }
        public string InvestigationCategoryName { get; set; }
        public string CreatedByName { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Nullable, like ModifiedOn, so an investigation that was never modified can leave both
        /// empty.
        /// </summary>
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public string IncidentStatusPastTenseName { get; set; }
        public string IncidentStatusName { get; set; }
        public string InvestigationStatusPastTenseName { get; set; }
        public string InvestigationStatusName { get; set; }
        public string PendingWith { get; set; }
        public int InvestigationStatusPositionId { get; set; }
        /// <summary>
        /// DepartmentId and AreaId are nullable while SiteId is not, so a row without a department
        /// or area still fits.
        /// </summary>
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public int IncidentReportedBy { get; set; }
        public int? AreaId { get; set; }
        public string AreaName { get; set; }
    }

    /// <summary>
    /// Inherits every list filter field, so an export uses the same criteria as the list plus its
    /// column choice.
    /// </summary>
    public class ExportFilter : InvestigationFilterDBO
    {
        public List<string> Column { get; set; }
    }
}
