/*
 * Task records and the shapes built around them: the stored task with its extra fields, attachment
 * rows, reminder settings and per-user reminder state, reminder notification rows, list and detail
 * views, history entries, the create request, the list filter and the paged result. TasksDBO mixes
 * stored columns with id lists, reminders, checklist responses and lists of inserted ids. TaskDTO
 * and TaskByIdDTO keep flat id and name strings marked JsonIgnore, which Newtonsoft.Json leaves
 * out of output, next to the lists and nested objects it does write. Reminder rows fill their
 * timestamps with UTC now when they are constructed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One task row's columns together with lists of related ids, reminders, checklist responses,
    /// and display text such as the status name and assignee names.
    /// </summary>
    public class TasksDBO
    {
        public int Id { get; set; }

        /// <summary>
        /// These length limits hold only when DataAnnotations validation runs, and a failure
        /// reports the ErrorMessage key, not readable text.
        /// </summary>
        [StringLength(50, ErrorMessage = "TASK_UID_MAX_LENGTH_EXCEEDED")]
        public string TaskUid { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public int? CompanyId { get; set; }

        [StringLength(255, ErrorMessage = "TASK_TITLE_MAX_LENGTH_EXCEEDED")]
        public string TaskTitle { get; set; }

        public string TaskDescription { get; set; }
        /// <summary>
        /// A nullable byte here, while TaskDTO and TaskByIdDTO expose Priority as the Priority
        /// type.
        /// </summary>
        public byte? Priority { get; set; }

        /// <summary>
        /// An int, and separate from Status below, which holds a nullable RecordStatus.
        /// </summary>
        public int TaskStatus { get; set; }

        public DateTime? DueDate { get; set; }

        public DateTime? ResolvedOn { get; set; }

        public DateTime? AssignedOn { get; set; }

        public DateTime? ValidatedOn { get; set; }

        public DateTime? ClosedOn { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public RecordStatus? Status { get; set; }

        /// <summary>
        /// A single category id sits next to the TaskCategoryIds list, so both can be set on one
        /// object.
        /// </summary>
        public int? TaskCategoryId { get; set; }
        public List<int> AssigneeIds { get; set; }
        public List<int> TaskCategoryIds { get; set; }
        public List<int> AssetIds { get; set; }
        public int? MocId { get; set; }
        /// <summary>
        /// Reminders arrive in two shapes: RemindersConfig as TaskReminderDBO rows and
        /// TaskRemainder as TaskReminderDTO values, which have no ids or audit fields.
        /// </summary>
        public List<TaskReminderDBO> RemindersConfig { get; set; }
        public List<TaskReminderDTO> TaskRemainder { get; set; }
        public List<int> DeleteAttachmentsIds{ get; set; }
        public int? AuditId { get; set; }
        public string Comment { get; set; }
        public int? CommentedBy { get; set; }
        public List<TaskDetailsDTO> TaskDetails { get; set; }
        public SaveStatus? SaveStatus { get; set; }

        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; }

        /// <summary>
        /// A text form of the assignee ids, kept next to the AssigneeIds list.
        /// </summary>
        public string AssigneeIdsCsv { get; set; }

        public bool IsChildTaskCreated { get; set; }
        public string PendingWith { get; set; }
        public string TaskStatusName { get; set; }
        public string TaskAssigneeNames { get; set; }
        public int ExtensionsRequested { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// Starts as an empty list, so items can be added without a null check; the two inserted-id
        /// lists below do the same.
        /// </summary>
        public List<CheckListResponseDTO> CheckListResponses { get; set; } = new List<CheckListResponseDTO>();
        public int? ParentTaskId { get; set; }
        public int? SourceActivityId { get; set; }
        public List<int> InsertedTaskIds { get; set; } = new List<int>();
        public List<int> InsertedTempTaskIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// An attachment row, tied to its owner by EntityType together with EntityId.
    /// </summary>
    public class TaskAttachmentDBO
    {
        public int Id { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public EntityType EntityType { get; set; }
        public int EntityId { get; set; }
        public DateTime Created { get; set; }
        public int CreatedBy { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// One reminder setting for a task: a time given as Days, Hours and Minutes, a ReminderTime,
    /// the users to remind, and flags for notification, email and WhatsApp.
    /// </summary>
    public class TaskReminderDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int TaskId { get; set; }
        /// <summary>
        /// User ids appear in three forms: UserId as a list, UserIdRaw as text and UserIdInt as a
        /// single int.
        /// </summary>
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }

        public int ReminderTime { get; set; }
        /// <summary>
        /// Both timestamps take UTC now when the object is constructed. An object built earlier and
        /// saved later therefore carries its construction time, and ModifiedOn is set even on a new
        /// row.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
        public int? ModifiedBy { get; set; }
        /// <summary>
        /// A bool that defaults to true, unlike the RecordStatus fields on the other records.
        /// </summary>
        public bool Status { get; set; } = true;
        public string ParentUid { get; set; } 
        public string UserIdRaw { get; set; }  
        public int UserIdInt { get; set; }
    }

    /// <summary>
    /// The reminder fields without ids, organisation, audit or status, as carried by
    /// TasksDBO.TaskRemainder and TaskByIdDTO.TaskRemainder.
    /// </summary>
    public class TaskReminderDTO
    {
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }

        public int ReminderTime { get; set; }
        public string ParentUid { get; set; }
    }

    /// <summary>
    /// The state of one reminder for one user on one task, with an int ReminderStatus and a
    /// TaskReminderDate.
    /// </summary>
    public class TaskReminderStatusDBO
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }
        public int TaskReminderId { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        public DateTime TaskReminderDate { get; set; }
        /// <summary>
        /// Nullable but defaulted to UTC now, so it is non-null on a new object unless it is set to
        /// null explicitly.
        /// </summary>
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }
    
    /// <summary>
    /// A reminder row joined with the recipient's first name, email, WhatsApp number with country
    /// code, and per-channel flags.
    /// </summary>
    public class TaskReminderNotificationDBO
    {
        public int Id { get; set; }
        public string TaskUid { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? DueDate { get; set; }  
        /// <summary>
        /// A text form of DueDate, kept next to the nullable date itself.
        /// </summary>
        public string DueDateFormatted { get; set; } 
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string Email { get; set; }
        public string WhatsAppNumber { get; set; }
        public bool NotificationFlag { get; set; }
        public bool EmailFlag { get; set; }
        public bool WhatsAppFlag { get; set; }
        public DateTime TaskReminderDate { get; set; }

        public int ReminderTime { get; set; }

        public string CountryCode { get; set; }
        public string TaskName { get; set; }
        public int TaskId { get; set; }
        /// <summary>
        /// Defaults to "Task" when not set.
        /// </summary>
        public string ModuleName { get; set; } = "Task";
    }

    /// <summary>
    /// A task's category id and name with a Source string; the id is nullable.
    /// </summary>
    public class TaskCategoryDTO
    {
        public int? TaskCategoryId { get; set; }
        public string CategoryName { get; set; }
        public string Source { get; set; }      
    }

    public class TaskAssigneeDTO
    {
        public int AssigneeId { get; set; }
        public string AssigneeName { get; set; }
    }

    /// <summary>
    /// One row in a list of tasks, with the site, company, status, assignee and creator names
    /// filled in.
    /// </summary>
    public class TaskDTO
    {
        public int Id { get; set; }
        public string TaskUid { get; set; }

        public int SiteId { get; set; }
        public string SiteName { get; set; }

        public int CompanyId { get; set; }
        public string CompanyName { get; set; }

        public int OrganisationId { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public DateTime? AssignedOn { get; set; }
        public DateTime? ValidatedOn { get; set; }
        public DateTime? ClosedOn { get; set; }
        public string TaskStatusName { get; set; }
        public string TaskPastTenseName { get; set; }
        public RecordStatus? Status { get; set; }
        public Priority Priority { get; set; }
        public string TaskTitle { get; set; }
        public string TaskDescription { get; set; }

        /// <summary>
        /// Starts empty, as TaskAssignees below does, so a new object with no assignees gives an
        /// empty list rather than null.
        /// </summary>
        public List<string> AssigneeNames { get; set; } = new List<string>();
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public string CreatedByName { get; set; }

        /// <summary>
        /// Newtonsoft.Json ignores this field and CategoryName below, so in output the category
        /// appears only as the nested TaskCategory.
        /// </summary>
        [JsonIgnore]
        public int? TaskCategoryId { get; set; }
        [JsonIgnore]
        public string CategoryName { get; set; }
        public TaskCategoryDTO TaskCategory { get; set; }

        public string AssigneeName { get; set; }
        /// <summary>
        /// The flat assignee strings are left out of JSON; the AssigneeNames list and TaskAssignees
        /// are what get written.
        /// </summary>
        [JsonIgnore]
        public string AssigneeNamesString { get; set; }
        [JsonIgnore]
        public string TaskAssigneesString { get; set; }
        public int Overdue { get; set; }
        public int OverdueDays { get; set; }
        public List<TaskAssigneeDTO> TaskAssignees { get; set; } = new List<TaskAssigneeDTO>();
        public int? EntityId { get; set; }
        public string EntityUid { get; set; }
        public int? MimetoModuleId { get; set; }
        public string AssignedByName { get; set; }
        public string Source { get; set; }     
        public int? MocId { get; set; }
        public int? ParentTaskId { get; set; }
        public string PendingWith { get; set; }
    }
    /// <summary>
    /// The full view of one task: the list-row fields plus organisation name, creator, linked
    /// records, checklist data, history, attachments, temporary sub-tasks, an extension request and
    /// the linked entity.
    /// </summary>
    public class TaskByIdDTO
    {
        public int Id { get; set; }
        public string TaskUid { get; set; }

        public int SiteId { get; set; }
        public string SiteName { get; set; }

        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public DateTime? AssignedOn { get; set; }
        public DateTime? ValidatedOn { get; set; }
        public DateTime? ClosedOn { get; set; }
        public string TaskStatusName { get; set; }
        public string TaskPastTenseName { get; set; }
        public RecordStatus? Status { get; set; }
        public Priority Priority { get; set; }
        public string TaskTitle { get; set; }
        public string TaskDescription { get; set; }
        public bool IsParent { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int Overdue { get; set; }
        public int OverdueDays { get; set; }


        /// <summary>
        /// The fields in this class marked JsonIgnore are left out of JSON output: the category,
        /// assignee and asset ids and their flat strings.
        /// </summary>
        [JsonIgnore]
        public int? TaskCategoryId { get; set; }
        public string CreatedSource { get; set; }      
        public string CategoryName { get; set; }
        [JsonIgnore]
        public int? AssigneeId { get; set; }
        public string AssigneeName { get; set; }
        [JsonIgnore]
        public int? AssetId { get; set; }
       
        [JsonIgnore]
        public string TaskCategoriesString { get; set; }
        public TaskCategoryDTO TaskCategory { get; set; }
        [JsonIgnore]
        public string CategoryNamesString { get; set; }
        [JsonIgnore]
        public string AssigneeNamesString { get; set; }
        [JsonIgnore]
        public string TaskAssigneesString { get; set; }
        [JsonIgnore]
        public string TaskAssetsString { get; set; }


        public List<TaskAssigneeDTO> TaskAssignees { get; set; } = new List<TaskAssigneeDTO>();
        public List<CheckListDataDTO> CheckListData { get; set; } = new List<CheckListDataDTO>();
        /// <summary>
        /// Unlike the initialised lists around them, AssetIds, TaskRemainder, TaskHistory and
        /// TempSubTask stay null until they are assigned.
        /// </summary>
        public List<int> AssetIds { get; set; }
        public List<TaskReminderDTO> TaskRemainder { get; set; }
        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; } = new List<IncidentHistoryAttachmentDBO>();
        public List<IncidentDBO> LinkedIncidents { get; set; } = new List<IncidentDBO>(); 
        public List<InspectionResponseDBO> LinkedInspections { get; set; } = new List<InspectionResponseDBO>();  

        public List<TaskHistoryDTO> TaskHistory { get; set; }
        public List<AuditDTO> LinkedAudits { get; set; } = new List<AuditDTO>();
        public List<RiskAssessmentDBO> LinkedRiskAssessments { get; set; } = new List<RiskAssessmentDBO>();
        public List<TasksTemporaryDBO> TempSubTask { get; set; }

        public EntityExtensionRequestDBO ExtensionRequest { get; set; }

        public LinkedEntityDbo LinkedEntity { get; set; }

        public int? ParentTaskId { get; set; }
    }

    /// <summary>
    /// Identifies one record in another module by its id, its uid and the module id.
    /// </summary>
    public class LinkedEntityDbo
    {
        public int EntityId { get; set; }

        public int MimetoModuleId { get; set; }

        public string EntityUid { get; set; }
    }
    public class TaskHistoryDTO
    {
        public int Id { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// A string here, unlike the int ModifiedBy on the stored records.
        /// </summary>
        public string ModifiedBy { get; set; }
        public string Comments { get; set; }
        public bool IsReopenComment {  get; set; }
        public List<InspectionResponseDBO> LinkedInspections { get; set; } = new List<InspectionResponseDBO>();

        /// <summary>
        /// Not initialised, so it is null until assigned, whereas LinkedInspections starts empty.
        /// </summary>
        public List<TaskHistoryAttachmentDBO> HistoryAttachments { get; set; }
    }
    /// <summary>
    /// Input for creating tasks: a single SiteId plus a SiteIds list, an optional company, category
    /// and assignees, optional ids of related records such as PSSR, MOC, audit, investigation,
    /// HIRA, ticket, inspection and complaint, task details, reminders, checklist answers and a
    /// save status.
    /// </summary>
    public class CreateTaskDTO
    {
        public int SiteId { get; set; }
        public List<int> SiteIds { get; set; }
        public int? CompanyId { get; set; }
        public string TaskTitle { get; set; }
        public DateTime? DueDate { get; set; }
        public int TaskStatus { get; set; }
        public byte? Priority { get; set; }
        public string TaskDescription { get; set; }
        public int? TaskCategoryId { get; set; }
        public List<int> AssigneeIds { get; set; }
        public List<int> AssetIds { get; set; }

        public int? PssrId { get; set; }
        public int? MocId { get; set; }
        public int? AuditId { get; set; }
        public int? InvestigationId { get; set; }
        public int? HiraId { get; set; }
        public int? SectionId { get; set; }
        public List<TaskDetailsDTO> TaskDetails { get; set; }
        /// <summary>
        /// Reminders come in two lists of the same TaskReminderDBO type: RemindersConfig and
        /// Reminders.
        /// </summary>
        public List<TaskReminderDBO> RemindersConfig { get; set; }
        public List<TaskReminderDBO> Reminders { get; set; }
        public List<CheckListResponseDTO> CheckListData { get; set; }
        public SaveStatus? SaveStatus { get; set; }
        public int? TicketId { get; set; }
        /// <summary>
        /// Nullable, so a request may leave out the creation time.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public int? InspectionId { get; set; }
        public int? CustomerComplaintId { get; set; }
    }
    /// <summary>
    /// One entry of task details, with its own description, assignees, priority, due date and
    /// attachments.
    /// </summary>
    public class TaskDetailsDTO
    {
        public string TaskDescription { get; set; }
        public List<int> AssigneeIds { get; set; }
        public byte? Priority { get; set; }
        public DateTime? DueDate { get; set; }
        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; } 
    }
    /// <summary>
    /// Filter for listing tasks: id-list filters, a date range with a DateFilterType choice,
    /// nullable paging, a search term, sort lists and optional related-record ids.
    /// </summary>
    public class TaskFilterParam
    {
        public List<int> SiteId { get; set; }
        public int? OrgId { get; set; }
        public List<int?> TaskCategoryId { get; set; }
        public List<int?> Priority { get; set; }
        public List<int?> StatusId { get; set; }
        public List<int?> TaskAssignee { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }

        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int?> AssetId { get; set; }
        public DateFilterType? DateFilterBy { get; set; }
        public int? PssrId { get; set; }
        public int? MocId { get; set; }
        public int? HiraId { get; set; }
        public List<int> AuditIds { get; set; }
        public int? InvestigationId { get; set; }
        public int? ParentTaskId { get; set; }
        public int? TicketId { get; set; }
        public int? CurrentUserTaskStatusId { get; set; }
        /// <summary>
        /// Not nullable, so it reads 0 when not set.
        /// </summary>
        public int CurrentUserId { get; set; }
        public int? SectionId { get; set; }
        /// <summary>
        /// Both flags are false when not set.
        /// </summary>
        public bool ShowReportedTask { get; set; }
        public bool IsOverDue { get; set; }
        public int? InspectionId { get; set; }
        public int? CustomerComplaintId { get; set; }
    }
    /// <summary>
    /// One page of task rows together with a RecordCount.
    /// </summary>
    public class TaskResult
    {
        public List<TaskDTO> TaskList { get; set; }
        public int RecordCount { get; set; }
    }
}
