/*
 * Data shapes for work permits: the permit, its category, definition, site requirements, check
 * answers, extensions, job categories, reminders and the status steps a permit may take. They only
 * carry values and have no behaviour; WorkPermitExtensionDBO uses Newtonsoft's JToken for its
 * checks, and WorkPermitCheckResponseDTO widens Response to object so that one type can hold
 * either an answer or a list of rows.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class NextStepStatusResponseDTO
    {
        public string Response { get; set; }
        public int RejectCount { get; set; }
        public string PermForm { get; set; }
    }

    public class PermitStatusDTO
    {
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int NodeType { get; set; }
        public int OrgId { get; set; }
        public string WorkFlowStep { get; set; }
    }

    public class PermitToWorkStatusCounts
    {
        /// <summary>
        /// Dates and both flags are nullable, so each can be left unset; SiteId is a list of site
        /// ids despite its singular name.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<int> SiteId { get; set; }
        public int CompanyId { get; set; }
        public bool? IsLive { get; set; }
        public bool? IsPending { get; set; }
    }

    public class SiteDetailsDTO
    {
        /// <summary>
        /// Three requirements are bool, but SafetyInductionRequired is a string, so it carries text
        /// rather than a plain yes or no.
        /// </summary>
        public bool ArcVerificationRequired { get; set; }
        public bool HotoVerificationRequired { get; set; }
        public bool FirewatchOrSafetyObserverRequired { get; set; }
        public string SafetyInductionRequired { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public int OrgId { get; set; }
    }

    public class WorkPermitCategoryDTO
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public int PermitBadgeId { get; set; }
        public int OrgId { get; set; }
    }

    /// <summary>
    /// Serves both as one check row, where Response is the row's answer text, and as the reply of
    /// GetWorkPermitChecks, where Response is the list of check rows.
    /// </summary>
    public class WorkPermitCheckResponseDTO
    {
        public string PermitStatus { get; set; }
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public int ChecklistDetailsId { get; set; }
        /// <summary>
        /// Readers must test the runtime type of this value before use, since it is not the same
        /// type in both roles.
        /// </summary>
        public object Response { get; set; }
        public string Comments { get; set; }
        public string GuidanceNotes { get; set; }
        public string VerifyingAuthority { get; set; }
        public string ESignature { get; set; }
        public string Version { get; set; }
        public string LATEST_VERSION { get; set; }
        public string VersionLog { get; set; }
        public int ExtensionId { get; set; }
        public int OrgId { get; set; }
        public string NextStatus { get; set; }
        public int RejectedCount { get; set; }
        public string ApprovedUserId { get; set; }
        /// <summary>
        /// Checklist holds section checks as typed objects, separate from the loosely typed
        /// Response.
        /// </summary>
        public List<WorkPermitSectionCheck> Checklist { get; set; }
    }

    public class WorkPermitDefinitionDTO
    {
        public string Description { get; set; }
        public int DocumentType { get; set; }
        public int Id { get; set; }
        public string IssuingAuthority { get; set; }
        public int OrgId { get; set; }
        public string RecipientOfPermit { get; set; }
        public string SizeCategory { get; set; }
        public string SpecialWorkPermit { get; set; }
    }

    public class WorkPermitDetailsDTO
    {
        /// <summary>
        /// ArcFlag and WorkingHrsFlag are nullable ints, so an unset value differs from zero.
        /// </summary>
        public int? ArcFlag { get; set; }
        public string CategoryCode { get; set; }
        public string CategoryDescription { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The permit window is split into dates and nullable times: StartDate and EndDate are
        /// always present, while StartTime and EndTime may be absent.
        /// </summary>
        public DateTime EndDate { get; set; }
        public TimeSpan? EndTime { get; set; }
        public int Id { get; set; }
        public bool IsExtension { get; set; }
        public int OrgId { get; set; }
        public int PermitDefinitionId { get; set; }
        public string PermitNumber { get; set; }
        public int SiteId { get; set; }
        public string SiteNameShort { get; set; }
        public string SpecialWorkPermit { get; set; }
        public DateTime StartDate { get; set; }
        public TimeSpan? StartTime { get; set; }
        /// <summary>
        /// Status and WorkPermitStatusId are two separate ints; neither is derived from the other
        /// here.
        /// </summary>
        public int Status { get; set; }
        public int WorkPermitCategoryDBOId { get; set; }
        public int WorkPermitStatusId { get; set; }
        public int? WorkingHrsFlag { get; set; }
    }

    public class WorkPermitExtensionDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// DurationInHours, StartDate and EndDate are nullable, so an extension can be stored
        /// without a window.
        /// </summary>
        public int? DurationInHours { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// The checks are held twice, as a parsed JToken and as raw text in ExtensionChecksString,
        /// and setting one does not update the other.
        /// </summary>
        public JToken ExtensionChecks { get; set; }
        public string ExtensionChecksString { get; set; }
        public int ExtensionStatus { get; set; }
        public int HandoverUserId { get; set; }
        public string JobPerformerName { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public DateTime? StartDate { get; set; }
        public RecordStatus Status { get; set; }
        public int WorkPermitId { get; set; }
        public int Id { get; set; }
    }

    public class WorkPermitJobCategoryDetailsResponseDB
    {
        /// <summary>
        /// TempValue starts as an empty list, but Response starts null and must be assigned before
        /// it is read.
        /// </summary>
        public List<WorkPermitJobCategoryDBO> TempValue { get; set; } = new List<WorkPermitJobCategoryDBO>();
        public Dictionary<int, List<string>> Response { get; set; }
    }

    public class WorkPermitReminderDTO
    {
        public int ReminderId { get; set; }
        public int PermitId { get; set; }
        public int SiteId { get; set; }
        public bool Status { get; set; }
        public DateTime ScheduledTime { get; set; }
        /// <summary>
        /// SentTime and LastAttemptedOn are not nullable, so a reminder that was never sent holds
        /// DateTime.MinValue there unless they are set.
        /// </summary>
        public DateTime SentTime { get; set; }
        /// <summary>
        /// UserId is a list, so one reminder row can target several users.
        /// </summary>
        public List<int> UserId { get; set; }
        public string SentStatus { get; set; }
        public DateTime LastAttemptedOn { get; set; }
        public int LastAttemptedBy { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string IncidentNumber { get; set; }
        public string Description { get; set; }
        public string SiteName { get; set; }
        public string CreatedByName { get; set; }
        public string WorkPermitUid { get; set; }
        /// <summary>
        /// The delay is held as separate Days, Hours and Minutes parts next to ReminderTime;
        /// nothing here combines them.
        /// </summary>
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        /// <summary>
        /// Notification, Email and Whatsapp are independent channel flags, so any mix of them may
        /// be on.
        /// </summary>
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int ReminderTime { get; set; }
    }

    /// <summary>
    /// The moves out of one work permit status: forward moves, failed checks, and rejection or
    /// suspension.
    /// </summary>
    public class WorkPermitStepResult
    {
        /// <summary>
        /// All three lists start null, so an empty set of moves and an unset one can differ.
        /// </summary>
        public List<WorkPermitTransition> Success { get; set; }
        public List<WorkPermitTransition> Failure { get; set; }
        public List<WorkPermitTransition> RejectOrSuspend { get; set; }
    }

    /// <summary>
    /// One move to the Target status; Condition "NONE" marks the unconditional move.
    /// </summary>
    public class WorkPermitTransition
    {
        public string Name { get; set; }
        public string Target { get; set; }
        public string Condition { get; set; }
    }

}
