/*
 * Shapes investigation data: database rows that keep checks as strings, a response that writes
 * checks as JSON tokens, create and update requests, list filters with paging, export rows, UID
 * format options and short codes, and small context objects for validation, notification and
 * audit. None has logic, so converting between string and token forms of the checks is up to the
 * code that fills them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Db object
    /// </summary>
    public class InvestigationDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string InvestigationUid { get; set; }
        public int? FirId { get; set; }
        public string FirUid { get; set;}
        public int CategoryId { get; set; }
        public string InvestigationState { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        public int? InvestigationStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string CreatedByName { get; set; }
        /// <summary>
        /// ActionChecks is typed as plain Object, unlike the JToken used for ListPageChecks, so
        /// readers must cast or inspect it before use.
        /// </summary>
        public Object ActionChecks { get; set; }
        /// <summary>
        /// The list-page checks appear twice, as a raw string and as a JToken; neither setter
        /// updates the other, so whoever fills one must fill both if both are read.
        /// </summary>
        public string ListPageChecksString { get; set; }
        public JToken ListPageChecks { get; set; }
        public string PendingWith { get; set; }
    }

    /// <summary>
    /// Three string fields are hidden from JSON output while their token counterparts are written,
    /// so clients see checks as structured JSON rather than escaped text.
    /// </summary>
    public class InvestigationResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string InvestigationUid { get; set; }
        public int? FirId { get; set; }
        public string FirUid { get; set; }
        public int CategoryId { get; set; }
        public string InvestigationState { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string OrganisationName { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// Newtonsoft skips this property both when writing and when reading JSON, so the raw
        /// string never reaches the response body; ConfigChecksJson is the token property written
        /// instead.
        /// </summary>
        [JsonIgnore] 
        public string ConfigChecks { get; set; }
        [JsonIgnore] 
        public string ActionChecksString { get; set; }
        [JsonIgnore] 
        public string ListPageChecksString { get; set; }
        public JToken ConfigChecksJson { get; set; }
        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so adding entries needs no null check unless a caller
        /// assigns null.
        /// </summary>
        public Dictionary<int,string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        public DateTime? DateOfAccident { get; set; }
        public string IncidentDescription { get; set; }
    }

    public class InvestigationChecksDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int InvestigationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string TransitionHistory { get; set; }
    }

    /// <summary>
    /// API request objects
    /// </summary>
    public class CreateInvestigationRequestDto
    {
        public int? SiteId { get; set; }
        public int? CategoryId { get; set; }
        /// <summary>
        /// Required rejects null and, by default, empty or whitespace-only strings, so a request
        /// without StartTrigger fails model validation with this message.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
        public JToken Checks { get; set; }
        public int? FirId { get; set; }
    }

    /// <summary>
    /// Unlike the create request, nothing here is marked Required, so every field may arrive null.
    /// </summary>
    public class UpdateInvestigationRequestDto
    {
        public int? SiteId { get; set; }
        public int? CategoryId { get; set; }
        public string Trigger { get; set; }
        public JToken Checks { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Maps a string key to a list of integer ids; keys use the default case-sensitive
        /// comparer.
        /// </summary>
        public Dictionary<string,List<int>> ActorContext { get; set; }
    }

    /// <summary>
    /// The list filters are nullable lists of ids, while PageNumber and PageLimit are plain ints
    /// that default to 0 when the caller omits them.
    /// </summary>
    public class InvestigationListFilter
    {
        public List<int> OrgId { get; set; }
        public List<int> SiteId { get; set; }
        public List<int> CategoryId { get; set; }
        public List<int> StateTypeId { get; set; }
        public string SearchTerm { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public int? CurrentUserId { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
        public bool ShowPendingWithMe { get; set; }
        public List<int> PendingWithMeIds { get; set; }
        public int? ShowOwnUserId { get; set; }
    }

    /// <summary>
    /// RecordCount is a long kept apart from Investigations, so it can differ from the number of
    /// rows in the list.
    /// </summary>
    public class GetInvestigationListDto
    {
        public List<InvestigationDbo> Investigations { get; set; }
        public long RecordCount { get; set; }
    }

    public class InvestigationExportRow
    {
        public string InvestigationUid { get; set; }
        public string SiteName { get; set; }
        public string CategoryName { get; set; }
        public string InvestigationState { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Departments { get; set; }
        public string AssociatedFirs { get; set; }
        public string CreatedByName { get; set; }
    }

    public class InvestigationExportDto
    {
        public InvestigationResponseDto InvestigationDetails { get; set; }
    }

    /// <summary>
    /// SerialNumberMin is held as a string, not a number, and NumberOfStandardShortCodes is a count
    /// kept beside the Attributes and OptionalAttributes lists.
    /// </summary>
    public class InvestigationsUIDFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public string SerialNumberMin { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }

    public class InvestigationShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CategoryShortCode { get; set; }
    }

    public class ModuleAssociationFilterDto
    {
        public int TargetModuleId { get; set; }
        public List<int> TargetRecordIds { get; set; }
        /// <summary>
        /// TargetSectionId is nullable, so a filter can name a module and records without naming a
        /// section.
        /// </summary>
        public int? TargetSectionId { get; set; }
    }

    /// <summary>
    /// Bundles a success flag and message with the organisation, site and category records and a
    /// module id, so one object carries both the outcome and those records.
    /// </summary>
    public class InvestigationValidationContext
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public OrganisationDBO Organisation { get; set; }
        public LocationDBO Site { get; set; }
        public CategoryConfigurationsDbo Category { get; set; }
        public int ModuleId { get; set; }
    }

    public class InvestigationNotificationContext
    {
        public string IncidentDescription { get; set; }
        /// <summary>
        /// The incident date and time is carried as a string here, not a DateTime.
        /// </summary>
        public string IncidentDateTime { get; set; }
    }

    public class AuditLogInvestigationDbo
    {
        public string State { get; set; }
        public JToken Checks { get; set; }
    }
}
