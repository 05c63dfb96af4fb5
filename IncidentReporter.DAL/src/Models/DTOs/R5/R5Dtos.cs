using IncidentReporter.DAL.Models.DTOs.NumberedRecords;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.R5
{
    /// <summary>
    /// Filters, paging and sorting for the R5 list.
    /// </summary>
    public class R5FilterParamDto : INumberedRecordFilter
    {
        public List<int> SiteIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> InitiatedBy { get; set; }
        public List<int> R5StatusId { get; set; }
        public bool ShowPendingWithMe { get; set; }
        public List<int> PendingWithMeIds { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SearchTerm { get; set; }

        // Pagination and Sorting
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }

        // Associations Filtering
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }

    /// <summary>
    /// Header row of the r5 table.
    /// </summary>
    public class R5Dbo : INumberedRecordRow
    {
        string INumberedRecordRow.State { get => R5State; set => R5State = value; }
        int INumberedRecordRow.StateTypeId { get => R5StateTypeId; set => R5StateTypeId = value; }
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string R5State { get; set; }
        public int R5StateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Row of the r5_checks table; the JSON columns are kept as raw text.
    /// </summary>
    public class R5ChecksDbo : INumberedRecordChecksRow
    {
        int INumberedRecordChecksRow.RecordId { get => R5Id; set => R5Id = value; }
        public int R5Id { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public string TransitionHistory { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// A R5 record as returned to callers. The checks hold parsed JSON when the stored text
    /// parses, else the raw text.
    /// </summary>
    public class R5ResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        public int? R5StatusId { get; set; }
        public string R5StatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
    }

    public class R5ListResponseDto
    {
        public List<R5ResponseDto> R5List { get; set; }
        public int TotalRecords { get; set; }
    }

    /// <summary>
    /// Body of a create; the same fields as a Reports V2 create.
    /// </summary>
    public class CreateR5RequestDto : ReportsV2.CreateReportsV2RequestDto { }

    /// <summary>
    /// Body of an update; the same fields as a Reports V2 update.
    /// </summary>
    public class UpdateR5RequestDto : ReportsV2.UpdateReportsV2RequestDto { }
}
