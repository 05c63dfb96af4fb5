/*
 * Models department data moving in and out of the data layer. Create and update requests carry a
 * name, a location and a list of site ids, and DepartmentDetailsDBO is the stored department.
 * DepartmentSiteDetailsDBO and DepartmentSitePair tie departments to sites, and
 * DepartmentFilterDTO with DepartmentListResult describe a paged, searched and sorted listing.
 * DepartmentHistoryDBO records comments against an entity, and AuditLogDepartmentDTO flattens a
 * department into strings for an audit entry.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    #region DTO
    /// <summary>
    /// Unlike the create request, this one names the department to change by DepartmentId.
    /// </summary>
    public class UpdateDepartmentRequestDTO
    {
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public List<int> SiteIds { get; set; }
        public string Location { get; set; }
    }

    public class DepartmentDetailsDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string Location { get; set; }
    }
    public class DepartmentSiteDetailsDBO
    {
        public int DepartmentId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }   
    }
    public class DepartmentFilterDTO
    {
        public List<int> SiteId { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// PageNumber and PageSize are plain ints, so a caller that omits them gets 0 for each.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
    public class DepartmentListResult
    {
        public List<DepartmentDBO> Department { get; set; }
        public int TotalCount { get; set; }
    }
    public class UserDepartmentDTO
    {
        public int UserId { get; set; }
        /// <summary>
        /// Department is a string here, not a department id.
        /// </summary>
        public string Department { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
    public class CreateDepartmentRequestDTO
    {
        public string DepartmentName { get; set; }
        public List<int> SiteIds { get; set; }
        public string Location { get; set; }
    }
    public class DepartmentSiteDBO
    {
        public int DepartmentId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class DepartmentSitePair
    {
        public int DepartmentId { get; set; }
        public int SiteId { get; set; }
    }


    public class DepartmentHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        /// <summary>
        /// EntityId is read together with EntityType, because the id alone does not say which kind
        /// of entity it belongs to.
        /// </summary>
        public DepartmentEntityType EntityType { get; set; }
        public string Comments {  get; set; }
        public int CommentedBy {  get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int Status { get; set; }
        public string CommentedByDisplayName { get; set; }
        public string CreatedByPicture { get; set; }
    }
    public class AuditLogDepartmentDTO
    {
        /// <summary>
        /// Sites is one string rather than a list of ids, so the audit entry shows the sites as
        /// text.
        /// </summary>
        public string Sites { get; set; }
        public string DepartmentName { get; set; }
        public string Location {  get; set; }
    }
    #endregion
}
