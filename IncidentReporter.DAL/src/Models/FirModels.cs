/*
 * Carries FIR records from their table rows to the list, the export and the PDF. FirDbo joins a
 * FIR row with its location, category and reporter names and its associated module records, and
 * GetFirListDto wraps a page of them. FirChecksDbo keeps the answered checks and the transition
 * history apart as strings, and FirListFilter shapes the list query. FirExportRow and
 * FirExportDetailsBaseDbo flatten a FIR into text for the export and the PDF. FirShortCodesDto and
 * FirValidationContext hold what a request is checked against and given a uid from.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // The FIR (first information report) records as FirBll, FirRepo and FirPDFHelper read them.

    /// <summary>A FIR row (table fir) with the names the list shows.</summary>
    public class FirDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// FirStateTypeId is nullable, so a row can carry its state text with no type id.
        /// </summary>
        public string FirState { get; set; }
        public int? FirStateTypeId { get; set; }
        public DateTime? FirTimestamp { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string ReportedByName { get; set; }
        /// <summary>
        /// ActionChecks and ListPageChecks are typed object here, while FirChecksDbo holds fields
        /// of the same names as strings; ListPageChecksString sits beside ListPageChecks as text.
        /// </summary>
        public object ActionChecks { get; set; }
        public string ListPageChecksString { get; set; }
        public object ListPageChecks { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        public string PendingWith { get; set; }
    }

    /// <summary>A page of the FIR list and the full match count.</summary>
    public class GetFirListDto
    {
        /// <summary>
        /// Starts as an empty list, so a page with no matches still has an empty Firs rather than
        /// null.
        /// </summary>
        public List<FirDbo> Firs { get; set; } = new List<FirDbo>();
        public int RecordCount { get; set; }
    }

    /// <summary>The answered checks of a FIR (table fir_checks).</summary>
    public class FirChecksDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int FirId { get; set; }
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

    /// <summary>The FIR list's filter (sites, categories, creation period, paging, pending-with-me, own records).</summary>
    public class FirListFilter
    {
        public int OrgId { get; set; }
        public List<int> SiteId { get; set; }
        public List<int> CategoryId { get; set; }
        public List<int> StateTypeId { get; set; }
        public string SearchTerm { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// PageNumber and PageLimit have no initialisers, so they stay 0 when a request omits them,
        /// unlike the 1 and 10 of UserKpiMasterFilterDTO.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        /// <summary>
        /// CurrentUserId and ShowOwnUserId are nullable and can be left unset.
        /// </summary>
        public int? CurrentUserId { get; set; }
        /// <summary>
        /// Sorting columns and sorting orders come as two separate lists of strings.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public bool ShowPendingWithMe { get; set; }
        /// <summary>
        /// The ShowPendingWithMe flag and this list of ids travel together in the filter.
        /// </summary>
        public List<int> PendingWithMeIds { get; set; }
        public int? ShowOwnUserId { get; set; }
    }

    /// <summary>One row of the FIR export.</summary>
    public class FirExportRow
    {
        public string Uid { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string Description { get; set; }
        public string FirState { get; set; }
        public DateTime? FirTimestamp { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ReportedByName { get; set; }
        /// <summary>
        /// Departments and associated investigations each fit in one text cell of the row.
        /// </summary>
        public string Departments { get; set; }
        public string AssociatedInvestigations { get; set; }
    }

    /// <summary>What a FIR's PDF is filled from.</summary>
    public class FirExportDbo
    {
        public FirExportDetailsBaseDbo Details { get; set; }
    }

    /// <summary>The FIR fields and names its PDF prints.</summary>
    public class FirExportDetailsBaseDbo
    {
        public int CurentUserId { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string SiteName { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// Uid and FirUid are held as two separate strings.
        /// </summary>
        public string FirUid { get; set; }
        /// <summary>
        /// FirDate and FirTime are text, held beside the nullable FirTimestamp.
        /// </summary>
        public string FirDate { get; set; }
        public string FirTime { get; set; }
        public string FirDescription { get; set; }
        public DateTime? FirTimestamp { get; set; }
        public string ReportedBy { get; set; }
        public string StatusName { get; set; }
        public string ConfigChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so it is not null before any user names are added.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
    }

    /// <summary>The short codes a FIR uid is built from.</summary>
    public class FirShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CategoryShortCode { get; set; }
    }

    /// <summary>The outcome of checking a FIR request's organisation, site and category.</summary>
    public class FirValidationContext
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Organisation, Site and Category stay null, and ModuleId stays 0, until they are set.
        /// </summary>
        public OrganisationDBO Organisation { get; set; }
        public LocationDBO Site { get; set; }
        public CategoryConfigurationsDbo Category { get; set; }
        public int ModuleId { get; set; }
    }
}
