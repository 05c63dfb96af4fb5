/*
 * Defines the second MOC model set: a stored row, create and update requests, a response, a list
 * filter with its paged result, export rows, short codes and uid format options, and a validation
 * context. Checks travel as JToken in requests and as strings in stored rows, so the row and
 * response carry both a string and a JToken form. Pending rules join a category, states, a
 * transition and a trigger to actors given by user, role or key. The resolved users and roles
 * collect in MocV2PendingActorsDbo.
 */
namespace IncidentReporter.DAL.Models
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;

    public class MocV2Dbo
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public string MocUid { get; set; }

        public int CategoryId { get; set; }

        public string Description { get; set; }

        public string CategoryOfChange { get; set; }

        /// <summary>
        /// The state is held as a name and as a nullable type id, two independent properties.
        /// </summary>
        public string MocState { get; set; }

        public int? MocStateTypeId { get; set; }

        public int InitiatedBy { get; set; }

        public DateTime? MocStartDate { get; set; }

        public DateTime? MocEndDate { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public int Status { get; set; }

        public string LocationName { get; set; }

        public string CategoryName { get; set; }

        public string CreatedByName { get; set; }

        public string PendingWith { get; set; }

        /// <summary>
        /// Typed as object, so action checks can hold any value; the response type uses a JToken
        /// instead.
        /// </summary>
        public Object ActionChecks { get; set; }

        /// <summary>
        /// Raw text of the list-page checks; ListPageChecks holds a JToken form that is set
        /// separately.
        /// </summary>
        public string ListPageChecksString { get; set; }

        public JToken ListPageChecks { get; set; }

        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }

    public class CreateMocV2RequestDto
    {
        /// <summary>
        /// Every field is nullable or a reference, so a create request can leave any of them out;
        /// this type enforces none.
        /// </summary>
        public int? SiteId { get; set; }

        public int? CategoryId { get; set; }

        public string Description { get; set; }

        public string CategoryOfChange { get; set; }

        public DateTime? MocStartDate { get; set; }

        public DateTime? MocEndDate { get; set; }

        public JToken Checks { get; set; }
		
        /// <summary>
        /// Create names its trigger StartTrigger, while the update request calls it Trigger.
        /// </summary>
        public string StartTrigger { get; set; }

        /// <summary>
        /// Maps a string key to a list of ints; this type does not fix which keys appear.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }

    }

    public class UpdateMocV2RequestDto
    {
        public int? SiteId { get; set; }

        public int? CategoryId { get; set; }

        public string Description { get; set; }

        public string CategoryOfChange { get; set; }

        public DateTime? MocStartDate { get; set; }

        public DateTime? MocEndDate { get; set; }

        public string Trigger { get; set; }

        public string Comments { get; set; }

        public JToken Checks { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }

    }

    public class MocV2ResponseDto
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public string MocUid { get; set; }

        public int CategoryId { get; set; }

        public string Description { get; set; }

        public string CategoryOfChange { get; set; }

        public string MocState { get; set; }

        public int? MocStateTypeId { get; set; }

        public int InitiatedBy { get; set; }

        /// <summary>
        /// Unlike the stored row, the response also carries the initiator's name.
        /// </summary>
        public string InitiatedByName { get; set; }

        public DateTime? MocStartDate { get; set; }

        public DateTime? MocEndDate { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public int Status { get; set; }

        public string LocationName { get; set; }

        public string CategoryName { get; set; }

        public string ConfigChecks { get; set; }

        /// <summary>
        /// The explicit null initializer equals the default for a reference type, so it changes
        /// nothing.
        /// </summary>
        public JToken ConfigChecksJson { get; set; } = null;

        /// <summary>
        /// ActionChecksString and ActionChecks are text and JToken forms of the same idea, set
        /// independently.
        /// </summary>
        public string ActionChecksString { get; set; }

        public JToken ActionChecks { get; set; }

        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }

    }

    public class MocV2ListFilter
    {
        /// <summary>
        /// Each filter field is a list, so it can match several values at once.
        /// </summary>
        public List<int> OrgId { get; set; }

        public List<int> SiteId { get; set; }

        public List<int> CategoryId { get; set; }

        public List<int> StateTypeId { get; set; }

        public List<int> InitiatedBy { get; set; }

        public string SearchTerm { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// PageNumber and PageLimit are plain ints, so both are 0 when not supplied.
        /// </summary>
        public int PageNumber { get; set; }

        public int PageLimit { get; set; }

        public List<string> SortingColumn { get; set; }

        public List<string> SortingOrder { get; set; }

        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }

        /// <summary>
        /// ShowPendingWithMe is a flag beside the PendingWithMeIds list; this type does not fill
        /// one from the other.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }

        public List<int> PendingWithMeIds { get; set; }
    }

    public class GetMocV2ListDto
    { 
        public List<MocV2Dbo> Mocs { get; set; }

        /// <summary>
        /// A long, unlike the int ids, so the total count is held as a 64-bit value.
        /// </summary>
        public long RecordCount { get; set; }
    }

    public class MocV2ExportRow
    {
        public int Id { get; set; }

        public string MocUid { get; set; }

        public string SiteName { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public string CategoryName { get; set; }

        public string Departments { get; set; }

        public string Description { get; set; }

        public string InitiatedBy { get; set; }

        public string PendingWith { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Typed as object with an explicit null default, so any shape fits and an unset value
        /// stays null.
        /// </summary>
        public object ListPageChecks { get; set; } = null;
    }

    public class MocV2ExportDto 
    {
        public MocV2ResponseDto MocDetails { get; set; }
    }

    public class MocV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }

        public string SiteShortCode { get; set; }

        public string CategoryShortCode { get; set; }
    }

    public class MocV2UIDFormatOptions
    {
        public List<string> Attributes { get; set; }

        public string Separator { get; set; }

        public List<string> OptionalAttributes { get; set; }
    }

    /// <summary>
    /// Puts the success flag and message beside the organisation, site and category rows, so one
    /// object returns both the outcome and the rows it loaded.
    /// </summary>
    public class MocV2ValidationContext
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public OrganisationDBO Organisation { get; set; }

        public LocationDBO Site { get; set; }

        public CategoryConfigurationsDbo Category { get; set; }

        public int ModuleId { get; set; }
    }

    public class MocV2PendingRecordDbo
    {
        public int Id { get; set; }

        public int CategoryId { get; set; }

        public string State { get; set; }

        public int? StateTypeId { get; set; }

        public int? InitiatorUserId { get; set; }

        /// <summary>
        /// Checks and ActionChecks are raw strings here, unlike the JToken forms used on requests.
        /// </summary>
        public string Checks { get; set; }

        public string ActionChecks { get; set; }
    }

    public class MocV2PendingRuleDbo
    {
        /// <summary>
        /// CategoryId is a string here while other rows hold it as int, so matching them needs a
        /// conversion.
        /// </summary>
        public string CategoryId { get; set; }
        public string FromState { get; set; }
        public int? FromStateTypeId { get; set; }
        /// <summary>
        /// The intermediate state, like the from state, is a name with a nullable type id.
        /// </summary>
        public string IntermediateState { get; set; }
        public int? IntermediateStateTypeId { get; set; }
        public int TransitionId { get; set; }
        public string TriggerName { get; set; }
        /// <summary>
        /// ApprovalMode, StageOrder and ActorType are plain ints whose meanings this type does not
        /// define.
        /// </summary>
        public int ApprovalMode { get; set; }
        public bool RequireAllActors { get; set; }
        public int StageOrder { get; set; }
        public int ActorType { get; set; }
        /// <summary>
        /// UserId, RoleId and both actor keys are all optional, so a rule can name its actor in any
        /// of these ways.
        /// </summary>
        public int? UserId { get; set; }
        public int? RoleId { get; set; }
        public string RoleName { get; set; }
        public string DynamicActorKey { get; set; }
        public string StaticActorKey { get; set; }
    }

    public class MocV2PendingUserDbo
    {
        public int UserId { get; set; }
        public string Name { get; set; }
        public int RoleId { get; set; }
    }

    public class MocV2PendingRoleDbo
    {
        public int RoleId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A list left null until assigned, unlike the collections in MocV2PendingActorsDbo.
        /// </summary>
        public List<int> ApprovedBy { get; set; }  
    }

    public class MocV2PendingActorsDbo
    {
        /// <summary>
        /// Get-only and created at construction, so UserIds and Roles are never null. The HashSet
        /// drops duplicate user ids, while the Roles list keeps duplicates.
        /// </summary>
        public HashSet<int> UserIds { get; } = new HashSet<int>();
        public List<MocV2PendingRoleDbo> Roles { get; } = new List<MocV2PendingRoleDbo>();
    }
}
