/*
 * Defines the permit update request and the approver request shape. It also defines a typed model
 * of a permit's checks: a config holds sections, and each section holds checks that may nest
 * SubChecks and may carry a table or matrix config. The JSON-facing parts rely on Newtonsoft:
 * object and JToken members keep arbitrary JSON, and table columns keep unknown properties through
 * extension data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Extends BaseRequestDTO. Description and CompanyId use new, so code typed as the base reads
    /// the base members instead.
    /// </summary>
    public class UpdateWorkPermitRequestDTO : BaseRequestDTO
    {
        public int WorkPermitId { get; set; }
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        public int? DepartmentInchargeId { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<WorkPermitApproverRequestDTO> Approvers { get; set; }
        public JToken Checks { get; set; }
        public DateTime? DueDate { get; set; }
        public int IsOnline { get; set; }
        public int? ShiftId { get; set; }
        public int? ProjectId { get; set; }
        public bool OverrideShift { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        /// <summary>
        /// Clarifications and a comment can travel with the update in the same request.
        /// </summary>
        public List<ClarificationCommentRequestDTO> ClarificationRequest { get; set; }
        public CreateWorkPermitCommentRequestDTO CommentRequest { get; set; }
        public new string Description { get; set; }
        public List<WorkPermitCompanyUsersDTO> WorkPermitCompanyUsers { get; set; }
        public List<WorkPermitReminderDBO> RemindersConfig { get; set; }

        public string Contractor { get; set; }
        /// <summary>
        /// Closure checks come both as a JToken and as a string, and nothing in this class keeps
        /// the two in step.
        /// </summary>
        public JToken WorkPermitClosureChecks { get; set; }

        public string StringWorkPermitClosureChecks { get; set; }
        public List<WorkPermitExtensionRequestDTO> Extensions { get; set; }
        public new int? CompanyId { get; set; }

    }

    /*Checks*/
    public class WorkPermitCheckConfig
    {
        public List<WorkPermitSection> Sections { get; set; }
    }

    public class WorkPermitSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public bool IsSectionTable { get; set; }
        public int? OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments { get; set; }
        /// <summary>
        /// String keys map to bool values, and this type does not fix the set of keys.
        /// </summary>
        public Dictionary<string, bool> FileUploadControl { get; set; }
        public List<WorkPermitSectionCheck> Checks { get; set; }
        /// <summary>
        /// Stored beside Checks rather than computed from it, so it can differ from the number of
        /// checks with IsMandatory set.
        /// </summary>
        public int MandatoryChecksCount { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
        public WorkPermitTableConfig TableConfig { get; set; }
    }

    public class WorkPermitSectionCheck
    {
        public string Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so Newtonsoft fills it with a JToken for objects and arrays, or with a
        /// plain string, number or bool for scalars.
        /// </summary>
        public object Value { get; set; }
        public string FileType { get; set; }
        public int IsMandatory { get; set; }
        /// <summary>
        /// Has the same type as the parent, so checks can nest to any depth.
        /// </summary>
        public List<WorkPermitSectionCheck> SubChecks { get; set; }
        public List<CheckOptionDTO> CheckOptions { get; set; }
        public int Rank { get; set; }
        public WorkPermitCheckMatrixConfiguration CheckConfiguration { get; set; }
        public WorkPermitCheckSignatureConfiguration SignatureConfiguration { get; set; }
        /// <summary>
        /// The checklist item this check comes from, as the permit checklist lists it.
        /// </summary>
        public int SectionCheckId { get; set; }
        public string SectionCheckDescription { get; set; }
        public string BadgeName { get; set; }
        public string BadgeColor { get; set; }
        public string CategoryName { get; set; }
        public string Question { get; set; }
    }

    public class WorkPermitCheckMatrixConfiguration
    {
        /// <summary>
        /// The lower-case names are used as they are, so Newtonsoft writes columnItems and rowItems
        /// exactly; object values arrive as JToken.
        /// </summary>
        public object columnItems { get; set; }
        public object rowItems { get; set; }
    }

    public class WorkPermitTableConfig
    {
        public WorkPermitTableCheckConfiguration CheckConfiguration { get; set; }
        /// <summary>
        /// Each row is a free string-keyed dictionary, so a row's keys are not checked against
        /// ColumnsItems.
        /// </summary>
        public List<Dictionary<string, object>> Rows { get; set; }
    }

    public class WorkPermitTableCheckConfiguration
    {
        public List<WorkPermitColumnItem> ColumnsItems { get; set; }
    }

    public class WorkPermitColumnItem
    {
        public string Field { get; set; }
        public string Header { get; set; }
        public string Type { get; set; }
        public bool Editable { get; set; }
        public bool Required { get; set; }

        /// <summary>
        /// On serialization, Newtonsoft writes these entries back out as top-level properties, so
        /// unknown column settings survive a round trip.
        /// </summary>
        [JsonExtensionData]  // Capture additional dynamic properties
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class WorkPermitCheckSignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public int? SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        public DateTime? SignedDateAndTime { get; set; }
        public JToken SignedMimetoRoleId { get; set; }
        public string SignedMobileNumber { get; set; }
        /// <summary>
        /// Nullable, so null means no value was set, which is distinct from false.
        /// </summary>
        public bool? IsRejected { get; set; }
    }


    /*Approvers*/

    public class WorkPermitApproverRequestDTO
    {
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public ApproverLevel ApproverLevel { get; set; }
        public DateTime? ApprovedOn { get; set; }
    }
}
