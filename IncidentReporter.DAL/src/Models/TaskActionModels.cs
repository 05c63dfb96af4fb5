/*
 * Data shapes for the task module: request and response DTOs, database-row DBOs, audit-log
 * snapshots, bulk-import results, dashboard counts and device records, with no behaviour beyond
 * holding values. Nearly every member is a plain auto-property; the one computed value is
 * TasksTemporaryDBO.AssigneeIds, which parses the comma-separated Assignees text each time it is
 * read. A few types set defaults when constructed, such as current UTC timestamps or empty lists,
 * while every other list stays null until assigned. Several concepts appear in more than one
 * shape, for example checklist questions as TaskChecklistDTO, TaskChecklistDBO, ChecklistDetailDTO
 * and TaskChecklistAuditLogDTO, which differ in nullability and in whether the question type is an
 * enum or a string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace IncidentReporter.DAL.Models
{
    public class GetAllTaskStatusDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Rank is a plain int with no range set here, so any ordering it implies is applied by
        /// whoever reads it.
        /// </summary>
        public int Rank { get; set; }

    }

    /// <summary>
    /// Input for creating a task category; its lists are not initialised, so each one is null when
    /// the caller leaves it out rather than empty, and readers must handle both.
    /// </summary>
    public class CreateTaskCategoryDTO
    {
        public string Name { get; set; }
        public string CategoryDescription { get; set; }
        /// <summary>
        /// Checklists reuse TaskChecklistDTO, so each question can carry its own option list and
        /// mandatory and multi-select flags.
        /// </summary>
        public List<TaskChecklistDTO> Checklists { get; set; }
        public List<int> SiteIds { get; set; }
        public bool EnableAssetAssociation { get; set; }
        public List<int> AssetTypeIds { get; set; }
    }
    /// <summary>
    /// A link row between a task category and an asset type, with the usual audit columns.
    /// </summary>
    public class TaskCategoryAssetTypeDBO
    {
        public int Id { get; set; }
        public int TaskCategoryId { get; set; }
        public int AssetTypeId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// Status is a raw int here, unlike the RecordStatus enum used by most other DBOs in this
        /// namespace.
        /// </summary>
        public int Status { get; set; }
    }





    public class TaskCategoryLocationDBO
    {
        /// <summary>
        /// Primary key of the table.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The task category to which the location belongs.
        /// </summary>
        public int TaskCategoryId { get; set; }

        /// <summary>
        /// The location to which the category is assigned.
        /// </summary>
        public int LocationId { get; set; }

        /// <summary>
        /// Date and time at which the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Id of the user who created the record.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Date and time at which the record was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Id of the user who modified the record last.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Tracks the record status. Possible values:
        /// <para>* Active</para> 
        /// <para>* MarkedForDeletion</para>
        /// <para>* Deleted</para>
        /// </summary>
        public RecordStatus Status { get; set; }
    }


    /// <summary>
    /// A checklist question as exchanged with callers: the Ids are nullable so a new question can
    /// be sent without any, while the answer settings are non-nullable and fall back to false or
    /// zero when omitted.
    /// </summary>
    public class TaskChecklistDTO
    {
        public int? Id { get; set; }
        public int? ChecklistId { get; set; }
        public int? CategoryId { get; set; }
        public string Question { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsMandatory { get; set; }
        public QuestionType QuestionType { get; set; }
        public List<ChecklistOptionDTO> Options { get; set; }
        public bool MultiSelect { get; set; }
    }
    /// <summary>
    /// The stored form of a checklist question, where almost every column is nullable so a
    /// partially filled instance can be passed around.
    /// </summary>
    public class TaskChecklistDBO
    {
        public int? Id { get; set; }
        public int TaskId { get; set; }
        public int? ChecklistId { get; set; }
        public int? CategoryId { get; set; }
        /// <summary>
        /// The 1000-character limit applies only when DataAnnotations validation is run on this
        /// object, and a failure reports the key QUESTION_MAX_LENGTH_EXCEEDED rather than readable
        /// text.
        /// </summary>
        [StringLength(1000, ErrorMessage = "QUESTION_MAX_LENGTH_EXCEEDED")]
        public string Question { get; set; }
        public int? DisplayOrder { get; set; }
        public RecordStatus? Status { get; set; }
        public bool? IsMandatory { get; set; }
        public bool? MultiSelect { get; set; }
        public QuestionType? QuestionType { get; set; }
        /// <summary>
        /// NumberOfOptions is a separate count and is not derived from Options, so the two can
        /// differ if only one of them is set.
        /// </summary>
        public int? NumberOfOptions { get; set; }
        public List<ChecklistOptionDTO> Options { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// Search and paging input for task category lists.
    /// </summary>
    public class TaskCategoryFilter
    {
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        /// <summary>
        /// Sorting columns and sort orders are held in two separate lists, and nothing in this type
        /// checks that their lengths match.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> SiteId { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// Source is nullable, so a request that omits it can be told apart from one that picks a
        /// value.
        /// </summary>
        public TaskCategorySource? Source { get; set; }
    }

    public class GetAllTaskCategoryDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
    }
    /// <summary>
    /// A stored checklist answer kept as a single Answer string, unlike the raw and option-aware
    /// shapes further down.
    /// </summary>
    public class CheckListResponseDBO
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public int CheckListId { get; set; }
        public string Answer { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
    }

    public class ChecklistDetailDTO
    {
        public int ChecklistId {get; set;}
        public string Question  {get; set;}
        public int DisplayOrder {get; set;}
        public bool IsMandatory {get; set;}
        /// <summary>
        /// QuestionType is a string here, whereas TaskChecklistDTO holds the QuestionType enum, so
        /// converting between the two shapes needs an explicit mapping.
        /// </summary>
        public string QuestionType {get; set;}
        public bool MultiSelect {get; set;}
    }

    /// <summary>
    /// A flat response row in which a free-text answer, a single OptionId with its label and
    /// DisplayOrder, and a text OptionIds field can appear side by side.
    /// </summary>
    public class CheckListResponseRawDTO
    {
        public int? Id { get; set; }
        public int TaskId { get; set; }
        public int CheckListId { get; set; }
        public string FreeTextAnswer { get; set; }
        public int? OptionId { get; set; }
        public int? DisplayOrder { get; set; }
        public string OptionAnswer { get; set; }
        /// <summary>
        /// OptionIds is text here but a List&lt;int&gt; in CheckListResponseDTO, so moving from
        /// this raw shape to that one means parsing the string.
        /// </summary>
        public string OptionIds { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
    }
    /// <summary>
    /// The shaped form of a checklist response with its selected options attached.
    /// </summary>
    public class CheckListResponseDTO
    {
        public int? Id { get; set; }
        public int TaskId { get; set; }
        public int CheckListId { get; set; }
        public string Answer { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so code can add to them straight away and a
        /// response with no selected options serialises as empty arrays.
        /// </summary>
        public List<int> OptionIds { get; set; } = new List<int>();
        public List<ChecklistOptionDTO> Options { get; set; } = new List<ChecklistOptionDTO>();
    }

    /// <summary>
    /// Combines a question's definition with its answer and options in one object.
    /// </summary>
    public class CheckListDataDTO
    {
        public int CheckListId { get; set; }
        public string Question { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsMandatory { get; set; }
        public string QuestionType { get; set; }
        public bool MultiSelect { get; set; }
        public string Answer { get; set; }
        public List<ChecklistOptionDTO> Options { get; set; }
    }
    /// <summary>
    /// OptionId and ChecklistId together tie an option to the question it belongs to, with
    /// DisplayOrder for its position.
    /// </summary>
    public class ChecklistOptionDTO
    {
        public int OptionId { get; set; }
        public int ChecklistId { get; set; }
        public string OptionLabel { get; set; }
        public int DisplayOrder { get; set; }
    }
    /// <summary>
    /// The stored form of a checklist option; Id is nullable so a new option can be created before
    /// it has one.
    /// </summary>
    public class TaskChecklistOptionDBO
    {
        public int? Id { get; set; }
        public int ChecklistId { get; set; }
        public string Label { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
    }
    /// <summary>
    /// Change set for an existing option, with Status as a raw int and the modification time and
    /// user both required.
    /// </summary>
    public class ChecklistOptionUpdateDTO
    {
        public int OptionId { get; set; }
        public string Label { get; set; }
        public int DisplayOrder { get; set; }
        public int Status { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
    }

    /// <summary>
    /// A stored file attached to a task category.
    /// </summary>
    public class TaskCategoryAttachmentDBO
    {
        /// <summary>
        /// uUique identifier of the attachment
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the attachment
        /// </summary>
        public string AttachmentTypeName { get; set; }

        /// <summary>
        /// File Path of the attachment
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Enum for Entity type for eg:incident, incidenttype, user etc
        /// </summary>
        public EntityType EntityType { get; set; }

        /// <summary>
        /// Id of the entity
        /// </summary>
        public int EntityId { get; set; }        

        /// <summary>
        /// Id of the user who created the attachment
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// DateTime when the attachment was created
        /// </summary>
        public DateTime Created { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// name of the file.
        /// </summary>
        public string FileName { get; set; }
    }
    /// <summary>
    /// One task history entry, such as a comment, together with the commenter's display details and
    /// its attachments.
    /// </summary>
    public class TaskHistoryDBO
    {
        /// <summary>
        /// this variable used to track unique id for records
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// this variable used to track the entity the history belongs to
        /// </summary>
        public  int EntityId                      { get; set; }
        /// <summary>
        /// EntityType uses TaskCommentEntityType, a different enum from the EntityType used for
        /// attachments in this file.
        /// </summary>
        public TaskCommentEntityType EntityType { get; set; }

        /// <summary>
        /// this is comment,used to track comment added by user
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// this is datetime when history added
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// this is used to track datetime when history was modified
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// this attribute used to track user id created history
        /// </summary>
        public  int CreatedBy                     { get; set; }

        /// <summary>
        /// use to track user id modified history
        /// </summary>
        public  int? ModifiedBy                   { get; set; }

        /// <summary>
        /// use to track record status
        /// </summary>
        public RecordStatus Status { get; set; }
        /// <summary>
        /// CommentedBy, CreatedByPicture and CommentedByDisplayName are extra values carried with
        /// the row for display, apart from CreatedBy.
        /// </summary>
        public int CommentedBy { get; set; }
        public string CreatedByPicture { get; set; }
        public string CommentedByDisplayName { get; set; }
        /// <summary>
        /// IsReopenComment is a separate flag, so a reopen comment is told apart from an ordinary
        /// one by this value rather than by its text.
        /// </summary>
        public bool IsReopenComment { get; set; }
        /// <summary>
        /// this is attribute used to track List of attachments
        /// </summary>
        public List<TaskHistoryAttachmentDBO> HistoryAttachments { get; set; }
    }

    /// <summary>
    /// Body of a request to add a task comment; CommentedBy and TaskStatusId are nullable, so both
    /// may be left out.
    /// </summary>
    public class CreateTaskCommentRequestDTO
    {
        /// <summary>
        /// The NoEmoji attribute is attached to Comment, so its rule applies wherever this model's
        /// attributes are validated.
        /// </summary>
        [NoEmoji]
        public string Comment                               { get; set; }
        public int? CommentedBy { get; set; }
        public int? TaskStatusId { get; set; }
    }
    /// <summary>
    /// Every member of this attachment shape is nullable, so an instance can be built from any
    /// subset of its columns.
    /// </summary>
    public class TaskHistoryAttachmentDBO
    {
        /// <summary>
        /// this is used to track identity key for history attachment
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// this is entity type
        /// </summary>
        public EntityType? EntityType { get; set; }

        /// <summary>
        /// this is id of entity history
        /// </summary>
        public int? EntityId { get; set; }

        /// <summary>
        /// this variable used to track attachment type
        /// </summary>
        public AttachmentTypeDBO? AttachmentType { get; set; }

        /// <summary>
        /// Name of the attachment
        /// </summary>
        public string AttachmentTypeName { get; set; }

        /// <summary>
        /// File Path of the attachment
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// this attribute used to track user id created attachment
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// this is datetime when attachments added
        /// </summary>
        public DateTime? Created { get; set; }
        /// <summary>
        /// name of the file.
        /// </summary>
        public string FileName { get; set; }
    }
    /// <summary>
    /// A full task category as returned to callers, with its sites, asset types and checklists as
    /// lists.
    /// </summary>
    public class TaskCategoryResponseDTO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string CategoryDescription { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        /// <summary>
        /// Status is nullable here, so a response can leave out the record state.
        /// </summary>
        public RecordStatus? Status { get; set; }
        public bool EnableAssetAssociation { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> AssetTypeIds { get; set; }
        public List<TaskChecklistDTO> Checklists { get; set; }
    }
    /// <summary>
    /// Extends TaskFilterParam with the list of columns to export, keeping every inherited filter.
    /// </summary>
    public class ExportTaskFilter:TaskFilterParam
    {
        public List<string> Column { get; set; }
    }

    /// <summary>
    /// A snapshot of a task written to the audit log, with names and display text in place of Ids.
    /// </summary>
    public class AuditLogTaskDTO
    {
        public string SiteName { get; set;}
        public string CompanyName { get; set;}
        public string TaskCategory { get; set; }
        public string TaskDescription { get; set; }
        /// <summary>
        /// StringEnumConverter makes Newtonsoft.Json write Priority as its enum name instead of its
        /// number; a null Priority stays null.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Priority? Priority { get; set; }
        public string TaskStatus { get; set; }
        /// <summary>
        /// DueDate is a string, so whoever fills it chooses the date format that appears in the
        /// log.
        /// </summary>
        public string DueDate { get; set; }
        /// <summary>
        /// The property is spelled TaskRemainder, and that spelling is the JSON key Newtonsoft.Json
        /// writes for it.
        /// </summary>
        public List<TaskReminderAuditLogDTO> TaskRemainder {get; set;}
        public string TaskAssignees{get;set;}
    }

    /// <summary>
    /// The audit-log form of a task category, where SiteIds and AssetTypeIds are single strings
    /// rather than the integer lists used in CreateTaskCategoryDTO.
    /// </summary>
    public class AuditLogTaskCategoryDTO
    {
        public string Name { get; set; }
        public string CategoryDescription { get; set; }
        public bool EnableAssetAssociation { get; set; }
        public string SiteIds { get; set; }
        public string AssetTypeIds { get; set; }
        public List<TaskChecklistAuditLogDTO> Checklists { get; set; }
    }

    /// <summary>
    /// A checklist question as recorded in the audit log, without the Ids that TaskChecklistDTO
    /// carries.
    /// </summary>
    public class TaskChecklistAuditLogDTO
    {
        public string Question { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsMandatory { get; set; }
        public QuestionType QuestionType { get; set; }
        public List<ChecklistOptionDTO> Options { get; set; }
        public bool MultiSelect { get; set; }
    }

    /// <summary>
    /// Reminder settings for the audit log: an offset in days, hours and minutes, a ReminderTime
    /// value, and one flag for each delivery channel.
    /// </summary>
    public class TaskReminderAuditLogDTO
    {
        public int Days { get; set; }
        public int Hours { get; set; } 
        public int Minutes { get;set; }
        public bool Notification { get; set; } 
        public bool Email { get; set; } 
        public bool Whatsapp { get; set; }
        public int ReminderTime { get; set; } 
    }

    /// <summary>
    /// The three short codes available to a task identifier: organisation, site and task category.
    /// </summary>
    public class TaskShortCodesDTO
    {
        public string OrganisationShortCode {get;set;}
        public string SiteShortCode {get;set;}
        public string TaskCategoryShortCode {get;set;}
    }
    /// <summary>
    /// Options for building a task identifier; SerialNumberMin is a string and OptionalAttributes
    /// may be null, so readers must check both.
    /// </summary>
    public class TaskUIDFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public string SerialNumberMin { get; set; }
        public List<string> OptionalAttributes { get; set; }   // optional, can be null
        public int NumberOfStandardShortCodes { get; set; }
    }


    /// <summary>
    /// Returns both the generated TaskUid and the numeric Id of a newly inserted task.
    /// </summary>
    public class TaskInsertResult
    {
        public string TaskUid { get; set; }
        public int Id { get; set; }
    }

    /// <summary>
    /// A bulk-import row extended with its resulting TaskUid and a Message, so every inherited row
    /// field travels back with the outcome.
    /// </summary>
    public class TaskBulkImportResultDTO : TaskBulkImportRowDTO
    {
        public string TaskUid { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Nothing in this type keeps SuccessCount plus FailureCount equal to TotalRows; whoever fills
    /// it must keep them consistent.
    /// </summary>
    public class TaskBulkImportSummaryDTO
    {
        public int TotalRows { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
    }

    /// <summary>
    /// A checklist answer supplied during bulk import, either as text or as chosen options.
    /// </summary>
    public class TaskBulkImportChecklistAnswerDTO
    {
        public int ChecklistId { get; set; }
        public string TextValue { get; set; }
        /// <summary>
        /// OptionIds starts as an empty list, so a text-only answer needs no null check before it
        /// is read.
        /// </summary>
        public List<int> OptionIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// A checklist question with its category, used where only the fields that shape an answer are
    /// needed.
    /// </summary>
    public class TaskCategoryChecklistDTO
    {
        public int ChecklistId { get; set; }
        public int CategoryId { get; set; }
        public string Question { get; set; }
        public QuestionType QuestionType { get; set; }
        public bool IsMandatory { get; set; }
        public bool MultiSelect { get; set; }
    }

    /// <summary>
    /// The per-row outcome of creating tasks in bulk; RowNumber links it back to the source row and
    /// ErrorMessage carries the failure text.
    /// </summary>
    public class TaskBulkImportCreateResultDTO
    {
        public int RowNumber { get; set; }
        public string TaskUid { get; set; }
        public int TaskId { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Links a task to an asset; unlike most DBOs here it has no Id property of its own.
    /// </summary>
    public class TaskAssetDBO
    {
        public int TaskId { get; set; }
        public int AssetId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus? Status { get; set; }
    }
    /// <summary>
    /// A checklist response header for a task, with no answer values of its own.
    /// </summary>
    public class TaskChecklistResponseDBO
    {
        public int TaskId { get; set; }
        public int ChecklistId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
    }

    /// <summary>
    /// A temporary task tied to a parent task, holding assignees as comma-separated text.
    /// </summary>
    public class TasksTemporaryDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ParentTaskId { get; set; }
        public string TaskDescription { get; set; }
        public byte? Priority { get; set; }
        public DateTime? DueDate { get; set; }
        public string Assignees { get; set; }

        /// <summary>
        /// Attachments is a public field rather than a property; Newtonsoft.Json still serialises
        /// public fields by default.
        /// </summary>
        public System.Collections.Generic.List<IncidentHistoryAttachmentDBO> Attachments;

        /// <summary>
        /// NotMapped keeps this computed value out of Entity Framework column mapping, while
        /// JsonProperty makes Newtonsoft.Json include it when serialising.
        /// </summary>
        [NotMapped]
        [JsonProperty]
        public int[] AssigneeIds
        {
            // A new array is built on every read, so changing the array returned by one read does
            // not change Assignees.
            get
            {
                if (!string.IsNullOrWhiteSpace(Assignees))
                {
                    // For example "4,17" gives [4, 17], and "4, 17" works too because int.Parse
                    // allows surrounding spaces, but an empty piece such as the trailing one in
                    // "4,17," makes int.Parse throw a FormatException.
                    return Assignees.Split(',').Select(int.Parse).ToArray();
                }
                // A null, empty or whitespace-only Assignees gives an empty array instead of
                // throwing.
                return new int[] { };
            }
        }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Names the file indexes for a task, with IsTempTask telling apart a temporary task from an
    /// ordinary one.
    /// </summary>
    public class TaskAttachmentsDBO
    {
        public int TaskId { get; set; }
        public List<int> FileIndexes { get; set; }
        public bool IsTempTask { get; set; }
    }

    /// <summary>
    /// One answer value under a checklist response; OptionId is nullable, so a row can carry
    /// TextValue without pointing to an option.
    /// </summary>
    public class TaskChecklistResponseAnswerDBO
    {
        public int Id { get; set; }
        public int ResponseId { get; set; }
        public string TextValue { get; set; }
        public int? OptionId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// DateTime of last modification
        /// </summary>
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// UserId for last modification
        /// </summary>
        public int ModifiedBy { get; set; }
    }
    /// <summary>
    /// Identifies a checklist response by its own Id, its task and its checklist question.
    /// </summary>
    public class TaskChecklistResponseDTO
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public int ChecklistId { get; set; }
    }

    /// <summary>
    /// Links a task to a section of another entity, with the entity's module and optional category
    /// and section.
    /// </summary>
    public class EntitySectionTaskDBO
    {
        public int TaskId { get; set; }
        public int EntityId { get; set; }
        public string EntityUid { get; set; }
        public int ModuleId { get; set; }
        public int AssignedBy { get; set; }
        public int? EntityCategoryId { get; set; }
        public int? EntitySectionId { get; set; }
        /// <summary>
        /// Status is a byte here rather than the RecordStatus enum used elsewhere.
        /// </summary>
        public byte Status { get; set; }
    }

    /// <summary>
    /// Filters for dashboard task counts; the dates are nullable, and CategoryId and ChartStatusIds
    /// are lists that stay null when not sent.
    /// </summary>
    public class DashboardTaskCountFilters
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<int> CategoryId { get; set; }
        public int? MimetoModuleId { get; set; }
        /// <summary>
        /// "site" or "company"; with "company" the counts cover SiteIds.
        /// </summary>
        public string Type { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> ChartStatusIds { get; set; }
    }
    /// <summary>
    /// Adds the current user's Id to the shared dashboard filters.
    /// </summary>
    public class MultiDashboardTaskCountFilters: DashboardTaskCountFilters
    {
        public int? CurrentUserId { get; set; }
    }

    /// <summary>
    /// Four action counts that together make up one dashboard summary.
    /// </summary>
    public class TasksDashboardCountsDTO
    {
        public int TotalActions { get; set; }
        public int CompletedActions { get; set; }
        public int OpenActions { get; set; }
        public int OverdueActions { get; set; }
    }
    /// <summary>
    /// One site's task counts beside the whole organisation's, under the names TaskRepo.GetDashboardTasksCounts
    /// selects them (GET Organisations/{orgId}/Tasks/List/Site/{siteId}/Counts) and, but SiteTasksCount,
    /// GetDashboardTasksCountsForUser (POST Organisations/{orgId}/Tasks/List/Counts with CurrentUserId).
    /// </summary>
    public class SiteTasksDashboardCountsDTO
    {
        public int SiteTasksCount { get; set; }
        public int EntireCompanyTasksCount { get; set; }
        public int TotalTasksDueToday { get; set; }
        public int OverDueTasks { get; set; }
        public int UpcomingTasks { get; set; }
    }
    /// <summary>
    /// Pairs a site's Id and name with its four action counts.
    /// </summary>
    public class MultiSiteTasksDashboardCountsDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public TasksDashboardCountsDTO Counts { get; set; }
    }
    /// <summary>
    /// ClosedPercentage is a decimal, so the value keeps its fractional digits exactly.
    /// </summary>
    public class MultiSiteTasksDashboardCountsResponseDTO
    {
        public int TotalActionAggregated { get; set; }
        public decimal ClosedPercentage { get; set; }
        public List<MultiSiteTasksDashboardCountsDTO> Sites { get; set; }
    }
    /// <summary>
    /// A module Id and an entity Id that together identify one linked entity.
    /// </summary>
    public class EntityTaskLink
    {
        public int ModuleId { get; set; }
        public int EntityId { get; set; }
    }
    /// <summary>
    /// The same four measures as TasksDashboardCountsDTO, held as one list of SiteValueDTO per
    /// measure rather than one object per site.
    /// </summary>
    public class MultiSiteTasksTransformedDTO
    {
        public List<SiteValueDTO> TotalActions { get; set; }
        public List<SiteValueDTO> CompletedActions { get; set; }
        public List<SiteValueDTO> OpenActions { get; set; }
        public List<SiteValueDTO> OverdueActions { get; set; }
    }

    /// <summary>
    /// One task row for the weekly reminder report, with its site, status, category and approver.
    /// </summary>
    public class WeeklyReminderReportTaskDTO
    {
        public int TaskId { get; set; }
        public string TaskUId { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        /// <summary>
        /// CategoryId is nullable, so CategoryName may also be absent for a task that has no
        /// category.
        /// </summary>
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ApproverUserId { get; set; }
    }
    /// <summary>
    /// One escalation rule, with roles to copy, timings in days, an HTML template path and the
    /// statuses it applies to.
    /// </summary>
    public class EscalationMatrixItem
    {
        public List<int> CcRoleIds { get; set; }
        public int SendDaysAfterDueDate { get; set; }
        public int RecurringDays { get; set; }
        public string TemplateHtmlPath { get; set; }
        public List<int> EscalateOnStatuses { get; set; }
    }

    /// <summary>
    /// NewDueDate is nullable, so a request without a date arrives as null instead of
    /// DateTime.MinValue.
    /// </summary>
    public class ExtensionRequestDTO
    {
        public DateTime? NewDueDate { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// A stored extension request, in which the current due date may be null while the requested
    /// date is always required.
    /// </summary>
    public class EntityExtensionRequestDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        /// <summary>
        /// EntityType is a string in this row, not one of the entity-type enums used elsewhere in
        /// this file.
        /// </summary>
        public string EntityType { get; set; }
        public int OrgId { get; set; }
        public DateTime? CurrentDueDate { get; set; }
        public DateTime RequestedExtDate { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }



    /// <summary>
    /// A display row for a task linked to a Pssr, with names already resolved and the status and
    /// assignees as text.
    /// </summary>
    public class AssociatedPssrTasksDTO
    {
        public int? Id { get; set; }
        public string TaskUid { get; set; }
        public string CategoryName { get; set; }
        public string TaskDescription { get; set; }
        public string SiteName { get; set; }
        public DateTime? CreatedOn { get; set; }
        public Priority? Priority { get; set; }
        public DateTime? DueDate { get; set; }
        public string TaskStatusName { get; set; }
        public string AssigneeNames { get; set; }
    }

    /// <summary>
    /// A flat row pairing a task with an optional section.
    /// </summary>
    public class EntityTaskRawDbo
    {
        public int? SectionId { get; set; }
        public int TaskId { get; set; }
    }

    /// <summary>
    /// Holds many task Ids under one SectionId, the grouped counterpart of EntityTaskRawDbo;
    /// SectionId stays nullable, so tasks without a section can form their own group.
    /// </summary>
    public class EntityTaskSectionGroupDbo
    {
        public int? SectionId { get; set; }
        public List<int> TaskIds { get; set; }
    }

    /// <summary>
    /// A registered device for a user, holding identifiers, notification settings and hardware
    /// details, with nearly every column nullable.
    /// </summary>
    public class UserDeviceDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public DeviceType? DeviceType { get; set; }
        public string DeviceId { get; set; }
        public string EndPoint { get; set; }
        public string TopicArn { get; set; }
        public string SubscriptionArn { get; set; }

        public string DeploymentChannel { get; set; }
        /// <summary>
        /// Status is a nullable bool here instead of a RecordStatus value.
        /// </summary>
        public bool? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? OwnerId { get; set; }
        public string Uuid { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string Serial { get; set; }
        public int? NotificationSoundId { get; set; }
        public string NotificationSoundName { get; set; }
        public string NotificationSoundFileName { get; set; }
        public string NotificationSoundChannel { get; set; }
        /// <summary>
        /// WasEndpointHealed and RegistrationOutcome are nullable, so a record can leave out how
        /// its registration went.
        /// </summary>
        public bool? WasEndpointHealed { get; set; }
        public string RegistrationOutcome { get; set; }
        /// <summary>
        /// IsTelmevo defaults to false and IsAppUser defaults to true. Both are nullable, but they
        /// are not null unless they are set to null explicitly.
        /// </summary>
        public bool? IsTelmevo { get; set; } = false;
        public bool? IsAppUser { get; set; } = true;
    }



}
