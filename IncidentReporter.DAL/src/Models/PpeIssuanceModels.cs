/*
 * Data shapes for PPE issuance: an issue record with its items, attachments, status and the user
 * and time of each step. The file also holds notification payloads for overdue returns and return
 * reminders, paged list responses, a list filter, audit rows and a per-user view of issued items.
 * The classes hold no behaviour; the only computed member is
 * PPEReturnReminderNotification.IssueId, which returns PPEIssueId. Step user ids and timestamps
 * are mostly nullable and stay null when unset, while non-nullable ids and dates default to zero
 * or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PPEIssueDetailsDTO
    {
        public int PPEIssueId { get; set; }
        public string PPEUid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int? PtwId { get; set; }
        /// <summary>
        /// IssueStatus sits beside PpeIssuanceStatusId, PpeStatusName and PpeStatusDisplayName.
        /// Nothing in this class keeps these status forms in step.
        /// </summary>
        public PPEIssueStatus IssueStatus { get; set; }
        public DateTime ReturnExpectedBy { get; set; }
        public int? IssuedToId { get; set; }
        public int? CollectedById { get; set; }
        public int? ReturnedById { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string CreatedByName { get; set; }
        public string IssuedByName { get; set; }
        public string IssuedToName { get; set; }
        public string IssuedToEmployeeCode { get; set; }
        public string CollectedByName { get; set; }
        public string ReturnedByName { get; set; }
        public RecordStatus? Status { get; set; }
        public int TotalReturnCount { get; set; }

        /// <summary>
        /// Not initialised, so PPEItems and PPEIssueAttachment are null until filled.
        /// </summary>
        public List<PPEIssuedItemDetailsDTO> PPEItems { get; set; }

        public string SiteName { get; set; }
        public string OrganisationName { get; set; }
        public string PermitToWorkUId { get; set; }
        public List<PPEIssueAttachmentDBO> PPEIssueAttachment { get; set; }

        public DateTime? ReturnedOn { get; set; }
        public DateTime? IssuedOn { get; set; }
        public int PpeIssuanceStatusId { get; set; }
        public string PpeStatusName { get; set; }
        public string PpeStatusDisplayName { get; set; }

        /// <summary>
        /// Each actor has an id here and a name in a separate string below, for example
        /// RequestedById and RequestedByName. Nothing ties each name to its id.
        /// </summary>
        public int? RequestedById { get; set; }
        public int? IssuedByid { get; set; }
        public int? ApprovedById { get; set; }
        public int? CancelledById { get; set; }
        public int? DamagedById { get; set; }

        public string RequestedByName { get; set; }
        public string ApprovedByName { get; set; }
        public string CancelledByName { get; set; }
        public string DamagedByName { get; set; }

        public DateTime? RequestedOn { get; set; }
        public DateTime? CancelledOn { get; set; }
        public DateTime? ApprovedOn { get; set; }
        public DateTime? DamagedOn { get; set; }

        public bool? IsActive { get; set; }
    }

    public class PPEIssuedItemDetailsDTO
    {
        public int PPEIssuedItemId { get; set; }
        public int PPEIssueId { get; set; }
        public int PPEItemId { get; set; }
        public string PPEItemComments { get; set; }
        public DateTime PPEItemIssuedAt { get; set; }
        /// <summary>
        /// ReturnedStatus is a plain int here but a nullable ReturnedStatus enum on
        /// UserIssuedPpeItems.
        /// </summary>
        public int ReturnedStatus { get; set; }
        public DateTime? ReturnedOn { get; set; }

        // Additional properties for display
        public string PPEItemName { get; set; }
        public DateTime? PpeDueDate { get; set; }
        public string PpeVariant { get; set; }
    }

    public class OverduePPENotification
    {
        public int PPEIssueId { get; set; }
        public int OrganisationId { get; set; }
        public string PPEUid { get; set; }
        public int IssuedByUserId { get; set; }
        public string IssuedByUserName { get; set; }
        public int IssuedToUserId { get; set; }
        public string IssuedToUserName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public DateTime ReturnExpectedBy { get; set; }
        /// <summary>
        /// Both recipient fields are single strings rather than lists, so any set of user ids has
        /// to be carried inside the text.
        /// </summary>
        public string RoleUserIds { get; set; }
        public string AllNotificationUserIds { get; set; }
    }

    public class PPEReturnReminderNotification
    {
        public int PPEIssueId { get; set; }
        public int OrganisationId { get; set; }
        public string PPEUid { get; set; }
        public int IssuedToUserId { get; set; }
        public string IssuedToUserName { get; set; }
        public DateTime ReturnTime { get; set; }
        public string SiteName { get; set; }
        public int IssuedByUserId { get; set; }
        public string IssuedByUserName { get; set; }
        /// <summary>
        /// Read-only alias with no setter: it always equals PPEIssueId and is written under a
        /// second name, but input cannot set it.
        /// </summary>
        public int IssueId { get { return PPEIssueId; } }
    }

    //Get All PPE Issues Response
    public class GetAllPPEIssueResponseDTO
    {
        public List<PPEIssueDetailsDTO> PPEIssues { get; set; }
        /// <summary>
        /// TotalRecordCount is separate from PPEIssues.Count, so it can report more records than
        /// the list holds.
        /// </summary>
        public int TotalRecordCount { get; set; }
    }

    //Get All PPE Items
    public class GetAllPPEItemResponseDTO
    {
        public List<PPEItemDBO> PPEItems { get; set; }
        public int TotalRecordCount { get; set; }
    }

    public class PPEHoldingItemDTO
    {
        public string ItemName { get; set; }
        public DateTime IssuedOn { get; set; }
        public string IssuedByName { get; set; }
        public string ReturnedByName { get; set; }
        public DateTime? ReturnedOn { get; set; }
        public string Status { get; set; }
    }

    public class PpeIssuanceFilter
    {
        public List<int> IssuedTo { get; set; }
        public List<int> IssuedBy { get; set; }
        public List<int> CollectedBy { get; set; }
        public List<int> SiteId { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are two separate lists, and nothing here ties their
        /// lengths together.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> PpeIssuanceStatusIds { get; set; }
        public List<int> ActiveStatusIds { get; set; }
        public List<int> ReturnedStatusIds { get; set; }
    }

    public class PpeAudit
    {
        public string Uid { get; set; }
        public string SiteName { get; set; }
        public string CollectedBy { get; set; }
        public string PpeStatus { get; set; }
        public string IssuedTo { get; set; }
        public string IssuedToEmployeeCode { get; set; }
        public string PpeItems { get; set; }
        public DateTime? ReturnedOn { get; set; }
        /// <summary>
        /// CreatedOn is a string while ReturnedOn is a DateTime?, so the creation time reaches this
        /// row already formatted.
        /// </summary>
        public string CreatedOn { get; set; }
    }

    public class UserIssuedPpeItems
    {
        public int PpeIssueId { get; set; }
        public int PpeItemId { get; set; }
        public string ItemName { get; set; }
        public string SiteName { get; set; }
        public string OrganisationName { get; set; }
        public string PpeItemDescription { get; set; }
        public string PpeItemComments { get; set; }
        public string PpeVariant { get; set; }
        public DateTime? PpeItemIssuedAt { get; set; }
        public ReturnedStatus? ReturnedStatus { get; set; }
        public DateTime? ReturnedOn { get; set; }
        public DateTime? PpeDueDate { get; set; }
    }

    /// <summary>
    /// The audit item and audit update shapes are identical field for field.
    /// </summary>
    public class AuditLogPpeItemDto
    {
        public string ItemName { get; set; }
        public string PpeItemDescription { get; set; }
        public string Sites { get; set; }
        public ReturnPeriod ReturnPeriod { get; set; }
    }

    public class AuditLogPpeItemUpdateDto
    {
        public string ItemName { get; set; }
        public string PpeItemDescription { get; set; }
        public string Sites { get; set; }
        public ReturnPeriod ReturnPeriod { get; set; }
    }
}
