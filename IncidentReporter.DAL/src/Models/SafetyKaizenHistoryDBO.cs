/*
 * Models for a SafetyKaizen after creation. History rows record comments with an optional status
 * id, attachments and creator details, and are read through a paged filter. Comment and update
 * requests carry changes, and the update nests its comment. UID generation reads short codes plus
 * format options. Reminders take three shapes: the per-kaizen setting, a per-user trigger status
 * row, and a joined notification row with contact details and per-channel flags. Audit shapes
 * record a kaizen or category as display strings and JSON.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenHistoryFilterDTO
    {
        public int OrgId { get; set; }
        /// <summary>
        /// PageNumber and PageLimit are plain ints with no range set here, so this type does not
        /// block zero or negative values.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }   
    }


public class SafetyKaizenHistoryDBO
    {
        public int Id { get; set; }
        public int SafetyKaizenId { get; set; }
        public int EntityId { get; set; }
        public SafetyKaizenCommentEntityType EntityType { get; set; }
        /// <summary>
        /// Comments and Comment are separate fields on the row, and this type does not copy one
        /// into the other.
        /// </summary>
        public string Comments { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public string CreatedByName { get; set; }
        public string ModifiedByName { get; set; }
        public int? StatusId { get; set; }
        public string Comment { get; set; }
        public string PastTenseName {get;set;}
        public RecordStatus Status { get; set; }
        public List<SafetyKaizenHistoryAttachmentDBO> Attachments { get; set; }
        public string CreatedByPicture {get;set;}

        /// <summary>
        /// Initialised to DateTime.UtcNow when the object is built, so an instance not given a
        /// stored value carries its build time in UTC. The two defaults come from two separate
        /// calls and can differ by a few ticks.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;
    }

    public class CreateSafetyKaizenCommentRequestDTO
    {
        [NoEmoji]
        public string Comment { get; set; }
        /// <summary>
        /// StatusId, ClarificationId and Sequence are all nullable, so a plain comment sends none
        /// of them.
        /// </summary>
        public int? StatusId { get; set; }
        public int? ClarificationId { get; set; }
        public int? Sequence { get; set; }
    }

    public class UpdateSafetyKaizenRequestDTO : BaseRequestDTO
    {
        public int SafetyKaizenId { get; set; }
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        public int CategoryId { get; set; }
        public Newtonsoft.Json.Linq.JToken SafetyKaizenChecks { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Nests a comment request, so one update may carry a comment alongside its field changes.
        /// </summary>
        public CreateSafetyKaizenCommentRequestDTO CommentRequest { get; set; }
        public int SafetyKaizenStatusId { get; set; }
        public string Description { get; set; }
    }
    
    /// <summary>
    /// Container for code/name pairs used to generate a SafetyKaizen UID.
    /// </summary>
    public class SafetyKaizenShortCodesDTO
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string SafetyKaizenTypeShortCode { get; set; }
    }

    /// <summary>
    /// Container for configuration options for generating a SafetyKaizen UID.
    /// </summary>
    public class SafetyKaizenUIDFormatOptions
    {
        /// <summary>
        /// List of attributes to include in the UID
        /// </summary>
        public List<string> Attributes { get; set; }

        /// <summary>
        /// Delimiter to separate attributes.
        /// </summary>
        public string Separator { get; set; }

        /// <summary>
        /// List of attributes that are optional.
        /// </summary>
        public List<string> OptionalAttributes { get; set; }

        /// <summary>
        /// Gets or sets a number of standard short codes.
        /// </summary>
        public int NumberOfStandardShortCodes { get; set; }
    }
    
    /// <summary>
    /// Container for Safety Kaizennotification comment parameters.
    /// </summary>
    public class SafetyKaizenNotifyDTO
    {
        public string SiteName { get; set; }
        public string CreatedByUserName { get; set; }
        public string SafetyKaizenUid { get; set; }
    }

    public class AuditLogSafetyKaizenDTO
    {
        public string Uid { get; set; }
        public string SiteName { get; set; }
        public string Location { get; set; }
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string SafetyKaizenStatusName { get; set; }
        public string InitiatedByName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Approvers are held as one string, not a list, in this audit record.
        /// </summary>
        public string Approvers { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Sections are kept as raw JSON tokens, so the log takes any section shape.
        /// </summary>
        public List<Newtonsoft.Json.Linq.JToken> Sections { get; set; }
    }

    public class AuditLogSafetyKaizenCategoryDTO
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        /// <summary>
        /// Config is a raw JSON token here, while AuditLogSafetyKaizenCategoryUpdate holds typed
        /// sections.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Config { get; set; }
    }

    /// <summary>
    /// Adds no members and carries only the inherited Sections list with its [Required] rule.
    /// </summary>
    public class AuditLogSafetyKaizenCategoryConfig: SafetyKaizenChecksRequestDTO
    {
    }

    // ###################Reminders############
    public class SafetyKaizenReminderDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SafetyKaizenId { get; set; }
        /// <summary>
        /// A list of user ids for one reminder; UserIdRaw holds a string beside it, and nothing
        /// here converts between the two.
        /// </summary>
        public List<int> UserId { get; set; }
        /// <summary>
        /// Days, Hours and Minutes are separate ints. Nothing in this type combines them or limits
        /// their ranges, so an Hours value of 30 is not rejected here.
        /// </summary>
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        /// <summary>
        /// The Notification, Email and Whatsapp flags are independent, so any mix of channels can
        /// be on.
        /// </summary>
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int SafetyKaizenReminderTime { get; set; }
        public string SafetyKaizenUid { get; set; } 
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// Status is a bool on this row, unlike the int or RecordStatus used on other rows.
        /// </summary>
        public bool Status { get; set; }
        public string UserIdRaw { get; set; }
    }

    public class SafetyKaizenReminderStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int SafetyKaizenId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        /// <summary>
        /// Nullable but defaulted to DateTime.UtcNow, so a new row has a non-null TriggeredOn
        /// unless it is set to null explicitly.
        /// </summary>
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }

    public class SafetyKaizenReminderNotificationDBO
    {
        public int Id { get; set; }
        public string SafetyKaizenUid { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? DueDate { get; set; }
        public int UserId { get; set; }
        public bool NotificationFlag { get; set; }
        public bool EmailFlag { get; set; }
        public bool WhatsAppFlag { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string WhatsAppNumber { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        public int SafetyKaizenReminderTime { get; set; }
        public string CountryCode { get; set; }
        public string SafetyKaizenName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string SafetyKaizenCategory { get; set; }
        public DateTime CreatedOn { get; set; }
        public string SafetyKaizenStatusName { get; set; }
        public string CreatedByName { get; set; }
        public string DepartmentName { get; set; }
        public int SafetyKaizenId { get; set; }
    }
    // ------------------Reminder End----------------------

    public class SafetyKaizenExportFilter:SafetyKaizenFilterDTO
    {
        /// <summary>
        /// Adds a list of column names on top of the inherited filter fields.
        /// </summary>
        public List<string> Column { get; set; }
    }     
}
