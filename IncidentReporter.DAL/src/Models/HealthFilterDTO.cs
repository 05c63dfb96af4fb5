namespace IncidentReporter.DAL.Models
{
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System;

	/// <summary>
	/// Model to handle Health Request's filer.
	/// </summary>
	public class HealthFilterDTO
    {
        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public List<int> InitiatedBy { get; set ; }

        /// <summary>
        /// Gets or sets PatientId.
        /// </summary>
        public List<int> PatientId { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public List<int> DepartmentId { get; set ; }

        /// <summary>
        /// Gets or sets HealthTypeId.
        /// </summary>
        public List<int> HealthTypeId { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusId.
        /// </summary>
        public List<int> HealthStatusId { get; set; }

        /// <summary>
        /// Gets or sets SiteIds.
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// Gets or sets ToDate.
        /// </summary>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Gets or sets FromDate.
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Gets or sets PageNumber.
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// Gets or sets PageLimit.
        /// </summary>
        public int? PageLimit { get; set; }

        /// <summary>
        /// Gets or sets SearchTerm.
        /// </summary>
        public string SearchTerm { get; set; }

        /// <summary>
        /// Gets or sets SortingColumn.
        /// </summary>
        public List<string> SortingColumn { get; set; }

        /// <summary>
        /// Gets or sets SortingOrder.
        /// </summary>
        public List<string> SortingOrder { get; set; }

        /// <summary>
        /// Gets or sets ProcessId.
        /// </summary>
        public List<int> ProcessId { get; set; }
    }

    /// <summary>
    /// Model showing list of health filters.
    /// </summary>
    public class HealthRequestsListDTO
    {
        /// <summary>
        /// Gets or sets Health Request list.
        /// </summary>
        public List<HealthRequestListItemDTO> HealthRequestList { get; set; }

        /// <summary>
        /// Gets or sets total records.
        /// </summary>
        public int TotalRecords { get; set ; }
    }

    /// <summary>
    /// Model showing list of Health Requests's relevant details.
    /// </summary>
    public class HealthRequestListItemDTO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets Uid.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets SiteName.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets DepartmentName.
        /// </summary>
        public string DepartmentName { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId  { get; set; }

        /// <summary>
        /// Gets or sets CategoryName.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets InitiatedByName.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusId.
        /// </summary>
        public int HealthStatusId { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusName.
        /// </summary>
        public string HealthStatusName { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusPastTenseName.
        /// </summary>
        public string HealthStatusPastTenseName { get; set; }

        /// <summary>
        /// Gets or sets HealthChecks.
        /// </summary>
        public string HealthChecks { get; set; }

        /// <summary>
        /// Gets or sets HealthChecklist.
        /// </summary>
        public string HealthChecklist { get; set; }

        /// <summary>
        /// Gets or sets ProcessName.
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets ModifiedOn.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets ModifiedBy.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets PersonName.
        /// </summary>
        public string PersonName { get; set; }

        /// <summary>
        /// Gets or sets CompanyName.
        /// </summary>
        public string CompanyName { get; set; }

        /// <summary>
        /// Gets or sets AssociatedIncidentId.
        /// </summary>
        public int? AssociatedIncidentId { get; set; }

        /// <summary>
        /// Gets or sets AssociatedIncidentUID.
        /// </summary>
        public string AssociatedIncidentUID { get; set; }
    }
}
