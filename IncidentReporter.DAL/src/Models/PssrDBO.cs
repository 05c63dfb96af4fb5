/*
 * Declares the data shapes for pre-startup safety review (PSSR) records and contains no methods,
 * only properties and a few property defaults. PssrRequestDTO and UpdatePssrRequestDTO carry
 * client input for creating and changing a review: approvers, reminder settings, a due date, a
 * status and a checks payload. PssrRequestDBO, the history and attachment DBOs, and the reminder
 * DBOs hold stored rows alongside display names. GetPssrResponseDTO gathers one review with its
 * approvers, attachments, history, reminders, checks, tasks and linked MOC into one response,
 * while GetAllPssrListResponseDTO returns a list page built from PssrRequestFilterDTO input. The
 * reminder types move from configuration (PssrReminderDBO) to per-user trigger tracking
 * (PssrReminderStatusDBO) to a flat record with contact and display details
 * (PssrReminderNotificationDBO).
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Holds the review's ids together with text fields such as StatusName, SiteName and
    /// DepartmentName. StatusId is an int for the workflow status, and Status is the separate
    /// RecordStatus value, so both must be read when the code decides whether a review is active
    /// and where it stands.
    /// </summary>
    public class PssrRequestDBO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int InitiatedBy { get; set; }
        public string Location { get; set; }  
        public int? DepartmentId { get; set; }
        public int? MocId { get; set; }
        public int StatusId { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// ModifiedOn and ModifiedBy are nullable, so a review that was never edited carries null
        /// instead of a default date or user id 0.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string StatusName { get; set; }
        public string PastTenseName { get; set; }
        public string InitiatedByName { get; set; }
        public string DepartmentName { get; set; }
        public string PssrPastTenseStatusName { get; set; }
        public string SiteName { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Reminders appear in two shapes: PssrReminders uses the DTO type and RemindersConfig uses
        /// the stored DBO type. Code that fills one list leaves the other null.
        /// </summary>
        public List<PssrReminderDTO> PssrReminders { get; set; }
        public List<PssrReminderDBO> RemindersConfig { get; set; }
        public string MocUID { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Create request body. It carries no validation attributes, so any list or string may arrive
    /// null. StatusId is a plain int, so an omitted value binds as 0.
    /// </summary>
    public class PssrRequestDTO
    {
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int? DepartmentId { get; set; }
        public int? MocId { get; set; }
        /// <summary>
        /// Each approver entry holds a user id and an optional MimetoRoleId.
        /// </summary>
        public List<PssrApproverDTO> Approvers { get; set; }
        public List<PssrReminderDTO> PssrReminders { get; set; }
        public List<PssrReminderDBO> RemindersConfig { get; set; }
        public DateTime? DueDate { get; set; }
        public int StatusId { get; set; }
        public PssrChecksRequestDTO PssrChecks { get; set; }
    }

    /// <summary>
    /// UserId is a non-nullable int, so an entry that omits it binds as user 0, while MimetoRoleId
    /// stays null when absent.
    /// </summary>
    public class PssrApproverDTO
    {
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// A history entry names its review through PssrId and also holds EntityId with EntityType, so
    /// one entry records both the review and the kind and id of the entity it concerns.
    /// </summary>
    public class PssrHistoryDBO
    {
        public int Id { get; set; }
        public int PssrId { get; set; }
        public string Comment { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string StatusName { get; set; }
        public string PastTenseName { get; set; }
        public string InitiatedByName { get; set; }
        public string DepartmentName { get; set; }       
        public string CommentedByName { get; set; }
        public string CreatedByPicture { get; set; }
        public List<PssrAttachmentsDTO> Attachments { get; set; }
        public int EntityId { get; set; }
        public PssrEntityType EntityType { get; set; }
        public string CreatedByName { get; set; }
    }

    /// <summary>
    /// The detail response adds StartDate and EndDate, which PssrRequestDBO lacks, and holds every
    /// related collection for one review. Each list stays null unless it is assigned.
    /// </summary>
    public class GetPssrResponseDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int InitiatedBy { get; set; }
        public string Location { get; set; }  
        public int? DepartmentId { get; set; }
        public int? MocId { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string PastTenseName { get; set; }
        public string InitiatedByName { get; set; }
        public string DepartmentName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        /// <summary>
        /// A bool here, whereas PssrRequestDBO exposes Status as RecordStatus.
        /// </summary>
        public bool Status { get; set; }
        public string PssrPastTenseStatusName { get; set; }
        public string SiteName { get; set; }
        public List<PssrApproverDBO> PssrApprovers { get; set; }
        public List<PssrAttachmentsDTO> PssrAttachments { get; set; }
        public List<PssrHistoryDBO> PssrHistory { get; set; }
        public List<PssrReminderDTO> PssrReminders { get; set; }
        public string MocUID { get; set; }
        /// <summary>
        /// Checks come back as a flat list of PssrCheckResponseDTO. Requests instead send a
        /// PssrChecksRequestDTO that wraps Sections, so the request and response shapes differ.
        /// </summary>
        public List<PssrCheckResponseDTO> PssrChecks { get; set; }
        public List<AssociatedPssrTasksDTO> AssociatedTasks { get; set; }
        /// <summary>
        /// AssociatedMoc is a full MocDBO here, whereas the audit-log shape below holds the MOC as
        /// a string.
        /// </summary>
        public MocDBO AssociatedMoc { get; set; }
    }

    /// <summary>
    /// Pairs an organisation short code with a site short code, both as plain strings.
    /// </summary>
    public class ShortCodeDTO
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
    }

    /// <summary>
    /// AttachmentType is a non-nullable enum here, unlike the nullable one in the DBO attachment
    /// types, so this shape always holds a value and an absent type becomes the enum's default.
    /// </summary>
    public class PssrAttachmentsDTO
    {
        public int Id { get; set; }
        public int PssrId { get; set; }
        public PssrEntityType EntityType { get; set; }
        public string FilePath { get; set; }
        public AttachmentTypeDBO AttachmentType { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
    
    /// <summary>
    /// These properties redeclare base members with the same names, so they have separate storage.
    /// Code typed as PssrRequestDBO reads the base copies, while code typed as PssrResponseDTO
    /// reads these.
    /// </summary>
    public class PssrResponseDTO : PssrRequestDBO
    {
        public string InitiatedByName { get; set; }
        public string StatusName { get; set; }
        public string DepartmentName { get; set; }
        public string MocUID { get; set; } 
        public string SiteName { get; set; }
    }

    /// <summary>
    /// List filter input. SiteId is a List&lt;int&gt;, while the other id lists allow null
    /// elements. SortingColumn and SortingOrder are two separate lists, and nothing in this type
    /// checks that their lengths match.
    /// </summary>
    public class PssrRequestFilterDTO
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// The element type is nullable, so the list may contain null entries alongside ids.
        /// </summary>
        public List<int?> InitiatedById { get; set; }
        public List<int> SiteId { get; set; }
        public List<int?> DepartmentId { get; set; }
        public List<int?> MocId { get; set; }
        public List<int?> PssrStatusId { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// Plain ints, so an omitted page number or limit binds as 0. The PSSR filter in the other
        /// model uses nullable ints instead.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// Columns is a separate list of strings, independent of the sorting lists.
        /// </summary>
        public List<string> Columns { get; set; }

        public bool ShowPendingWithMe { get; set; } = false;
        /// <summary>
        /// UserId is nullable and sits apart from ShowPendingWithMe, so the flag can be true while
        /// no user id is supplied.
        /// </summary>
        public int? UserId { get; set; }
    }

    /// <summary>
    /// TotalRecordCount is separate from PssrRequests, so it can report the full number of matches
    /// while the list holds a single page.
    /// </summary>
    public class GetAllPssrListResponseDTO
    {
        public List<PssrResponseDTO> PssrRequests { get; set; }        
        public int TotalRecordCount { get; set; }
    }

    /// <summary>
    /// A narrower history shape than PssrHistoryDBO. It has no PssrId and no display fields beyond
    /// commenter name and picture, and CreatedOn is nullable here.
    /// </summary>
    public class PssrHistoryDetailsDBO
    {
        public int Id { get; set; }
        public string Comment { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string CommentedByName { get; set; }
        public string CreatedByPicture { get; set; }
        public int EntityId { get; set; }
        public PssrEntityType EntityType { get; set; }
    }

    /// <summary>
    /// Returned after a create. It echoes the stored ids and the generated Uid, and lists approvers
    /// as PssrApproverResponseDTO.
    /// </summary>
    public class CreatePssrResponseDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int? DepartmentId { get; set; }
        public int? MocId { get; set; }
        public int StatusId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int InitiatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public List<PssrApproverResponseDTO> Approvers { get; set; }
    }

    /// <summary>
    /// Same members as PssrApproverDTO but a distinct type, so a change to one does not carry over
    /// to the other.
    /// </summary>
    public class PssrApproverResponseDTO
    {
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// Update body. Approvers use PssrApproverDBO here, whereas the create body uses
    /// PssrApproverDTO. StatusId is a plain int, so an omitted status binds as 0.
    /// </summary>
    public class UpdatePssrRequestDTO
    {
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int? DepartmentId { get; set; }
        public int? MocId { get; set; }
        public List<PssrApproverDBO> Approvers { get; set; }
        public List<int> DeleteAttachmentIds { get; set; }
        public DateTime? DueDate { get; set; }
        public List<PssrReminderDBO> RemindersConfig { get; set; }
        public int StatusId { get; set; }
        
        public PssrChecksRequestDTO PssrChecks { get; set; }
        public string Comment { get; set; }
    }

    public class PssrAttachmentDBO
    {
        /// <summary>
        /// Id is nullable so an attachment not yet inserted can be represented without an id.
        /// </summary>
        public int? Id { get; set; }
        public int PssrId { get; set; }
        /// <summary>
        /// The nullable value type lets a row carry no attachment type at all.
        /// </summary>
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string FilePath { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }

    public class CreatePssrCommentRequestDTO
    {
        /// <summary>
        /// NoEmoji validates the comment text. StatusId is optional, so a comment may be posted
        /// without a status change.
        /// </summary>
        [NoEmoji]
        public string Comment { get; set; }

        public int? StatusId { get; set; }
    }

    /// <summary>
    /// A comment attachment is found through EntityType and EntityId rather than a PssrId. Status
    /// is nullable, unlike most Status fields here.
    /// </summary>
    public class PssrCommentAttachmentDBO
    {
        public int Id { get; set; }
        public PssrEntityType EntityType { get; set; }
        public int EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string FilePath { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// Nullable, so a comment attachment read without a status column keeps null rather than
        /// the enum's default value.
        /// </summary>
        public RecordStatus? Status { get; set; }
    }

    /// <summary>
    /// Has exactly the same members as PssrCommentAttachmentDBO but is a separate type, so the two
    /// are not assignable to each other.
    /// </summary>
    public class PssrAttachmentsDBO
    {
        public int Id { get; set; }
        public PssrEntityType EntityType { get; set; }
        public int EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string FilePath { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus? Status { get; set; }
    }

    /// <summary>
    /// Three text values, with no ids, for building a notification about one review.
    /// </summary>
    public class PssrNotifyDTO
    {
        public string SiteName { get; set; }
        public string CreatedByUserName { get; set; }
        public string PssrUid { get; set; }
    }

    public class PssrUIDFormatOptions
    {
        /// <summary>
        /// Attributes and OptionalAttributes are separate lists. For example, with three Attributes
        /// and NumberOfStandardShortCodes set to 2, the first two count as standard short codes and
        /// the third does not.
        /// </summary>
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        /// <summary>
        /// The count of leading standard short codes among the format Attributes, joined by
        /// Separator.
        /// </summary>
        public int NumberOfStandardShortCodes { get; set; }
    }

    /// <summary>
    /// One reminder setting for a review. Days, Hours and Minutes are stored as separate ints. The
    /// Notification, Email and Whatsapp flags are independent, so a reminder may enable any
    /// combination of channels, including none.
    /// </summary>
    public class PssrReminderDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int PssrId { get; set; }
        /// <summary>
        /// A plain column mapping cannot fill a List&lt;int&gt;. The column text lands in
        /// UserIdRaw, and this list has to be filled from it separately.
        /// </summary>
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        /// <summary>
        /// ReminderTime sits beside the Days, Hours and Minutes fields. Keep the two forms
        /// consistent when either is changed.
        /// </summary>
        public int ReminderTime { get; set; }
        public string PssrUid { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// Status is a bool here, not the RecordStatus enum that the review rows use.
        /// </summary>
        public bool Status { get; set; }
        /// <summary>
        /// Holds the user ids as stored text. It is kept beside the UserId list above.
        /// </summary>
        public string UserIdRaw { get; set; }
    }

    /// <summary>
    /// Ties one ReminderId and PssrId to a single UserId, whereas PssrReminderDBO holds a list of
    /// user ids. ReminderStatus is a plain int with no enum attached.
    /// </summary>
    public class PssrReminderStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int PssrId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        /// <summary>
        /// ReminderTriggerDate is non-nullable and has no initializer, so an unset value is
        /// DateTime.MinValue, unlike the three fields below that default to the time of
        /// construction.
        /// </summary>
        public DateTime ReminderTriggerDate { get; set; }
        /// <summary>
        /// These defaults are taken when the object is constructed. A row that does not overwrite
        /// them keeps the construction time, and TriggeredOn is then non-null even though nothing
        /// has been triggered.
        /// </summary>
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A flat reminder record for one user. It combines the channel flags, contact details such as
    /// Email, WhatsAppNumber and CountryCode, and display text. DueDateFormatted is a separate
    /// string that nothing here derives from DueDate, so the two must be set together.
    /// </summary>
    public class PssrReminderNotificationDBO
    {
        public int Id { get; set; }
        public string PssrUid { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? DueDate { get; set; }
        public string DueDateFormatted { get; set; }
        public int UserId { get; set; }
        public bool NotificationFlag { get; set; }
        public bool EmailFlag { get; set; }
        public bool WhatsAppFlag { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string WhatsAppNumber { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        public int ReminderTime { get; set; }
        public string CountryCode { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int PssrId { get; set; }
        public string DepartmentName { get; set; }
        public string CreatedByName { get; set; }
        public string PssrStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>
    /// Every field is a string, so this audit shape records display names, not ids. Status is text
    /// here rather than an enum or int.
    /// </summary>
    public class AuditLogPssrRequestDBO
    {
        public string SiteName { get; set; }
        public string Location { get; set; }       
        public string DepartmentName { get; set; }       
        public string AssociatedMoc { get; set; }       
        public string Status { get; set; }  
    }

    /// <summary>
    /// Wraps the checks payload as a list of sections. Sections stays null when the client omits
    /// it.
    /// </summary>
    public class PssrChecksRequestDTO
    {
        public List<PssrSection> Sections { get; set; }
    }
}
