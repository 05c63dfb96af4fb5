/*
 * Data shapes for pre-startup safety reviews: the stored record, create and update request bodies,
 * a checks-only audit snapshot, a response with added names and check data, a paged list wrapper
 * and a list filter. Check data is typed as a Newtonsoft JToken, so these classes do not fix its
 * JSON structure. None of the types hold logic.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Keeps the review's state both as text and as a numeric type id; DepartmentId and MocId are
    /// nullable, so a record may have neither.
    /// </summary>
    public class PreStartupSafetyReviewDbo
    {
        public int Id { get; set; }

        public string Uid { get; set; }

        public int CategoryId { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public string Location { get; set; }

        public int? DepartmentId { get; set; }

        public int? MocId { get; set; }

        public string PssrState { get; set; }

        public int PssrStateTypeId { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public RecordStatus Status { get; set; }
    }

    public class CreatePreStartupSafetyReviewRequestDto
    {
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Location { get; set; }
        public int? DepartmentId { get; set; }
        public int? MocId { get; set; }

        /// <summary>
        /// DataAnnotations validation rejects a null, empty or whitespace-only StartTrigger with
        /// this message; no other member of the create request carries a validation attribute.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
        public JToken Checks { get; set; }
    }

    /// <summary>
    /// Every member is nullable or a reference type, so a request may omit any of them and that
    /// member stays null; CategoryId is int? here, although the create request makes it a plain
    /// int.
    /// </summary>
    public class UpdatePreStartupSafetyReviewRequestDto
    {
        public string Location { get; set; }
        public int? DepartmentId { get; set; }
        public int? CategoryId { get; set; }
        public int? MocId { get; set; }
        public JToken Checks { get; set; }

        public string Trigger { get; set; }
        public string Comments { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }

    public class AuditLogPreStartupSafetyReviewDbo
    {
        public JToken Checks { get; set; }
    }

    public class PreStartupSafetyReviewResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }

        public string SiteName { get; set; }

        public string Location { get; set; }

        public int? DepartmentId { get; set; }

        public string DepartmentName { get; set; }
        public int? MocId { get; set; }

        public string PssrState { get; set; }
        /// <summary>
        /// Nullable here, while the stored record's PssrStateTypeId is a plain int, so a response
        /// can carry no state type.
        /// </summary>
        public int? PssrStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
        public JToken Checks { get; set; }

        /// <summary>
        /// Newtonsoft leaves both string forms out of serialized JSON; of the action and list-page
        /// check data, only the JToken members ActionChecks and ListPageChecks are written.
        /// </summary>
        [JsonIgnore]
        public string ActionChecksString { get; set; }
        [JsonIgnore]
        public string ListPageChecksString { get; set; }

        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so a new response has a map that entries can be added to
        /// without a null check.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
    }

    public class PreStartupSafetyReviewListResponseDto
    {
        public List<PreStartupSafetyReviewResponseDto> PssrList { get; set; }
        public int TotalRecords { get; set; }
    }

    public class PreStartupSafetyReviewFilterParamDto
    {
        public List<int> SiteIds { get; set; }
        public List<int> DepartmentIds { get; set; }
        public List<int> InitiatedBy { get; set; }
        public List<int> PssrStateTypeIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// Nullable, so an omitted page number or limit stays null rather than binding as zero.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        /// <summary>
        /// Defaults to false when the filter body omits it; PendingWithMeIds is a separate list
        /// with no default.
        /// </summary>
        public bool ShowPendingWithMe { get; set; } = false;
        public List<int> PendingWithMeIds { get; set; }
    }
}
