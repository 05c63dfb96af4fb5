namespace IncidentReporter.DAL.Models
{
	using System.Collections.Generic;
	using System;

	/// <summary>
	/// Model to handle Moc's filer.
	/// </summary>
	public class MocFilterDTO
    {
        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public List<int> InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public List<int> DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets MocTypeId.
        /// </summary>
        public List<int> MocTypeId { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        public List<int> MocStatusId { get; set; }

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
        /// Gets or sets a value indicating whether to show only pending moc requests with me.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }

        /// <summary>
        /// Gets or sets the user's id. Used to fetch the requests of the user for which they are pending aapprovers.
        /// </summary>
        public int? UserId { get; set; }
    }

    /// <summary>
    /// Model showing list of Moc list.
    /// </summary>
    public class MocRequestsListDTO
    {
        /// <summary>
        /// Gets or sets Moc Request list.
        /// </summary>
        public List<CreateMocResponseDTO> MocRequestList { get; set; }

        /// <summary>
        /// Gets or sets total records.
        /// </summary>
        public int TotalRecords { get; set; }
    }

    /// <summary>
    /// Model showing Moc create response.
    /// </summary>
    public class CreateMocResponseDTO : MocRequestDBO
    {
        /// <summary>
        /// Gets or sets CategoryName.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets MocStatusName.
        /// </summary>
        public string MocStatusName { get; set; }

        /// <summary>
        /// Gets or sets InitiatedByName.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets DepartmentName.
        /// </summary>
        public string DepartmentName { get; set; }

        /// <summary>
        /// Gets or sets SiteName.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets Approvers.
        /// </summary>
        public List<MocApproverResponseDTO> Approvers { get; set; }

        /// <summary>
        /// Gets or sets Checks.
        /// </summary>
        public object Checks { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets MocStatusPastTenseName.
        /// </summary>
        public string MocStatusPastTenseName { get; set; }

        /// <summary>
        /// Gets or sets PendingWithList.
        /// </summary>
        public List<string> PendingWithList { get; set; }

        /// <summary>
        /// Gets or sets PendingWith.
        /// </summary>
        public string PendingWith { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets MocStatusPosition.
        /// </summary>
        public int MocStatusPosition { get; set; }
    }
}
