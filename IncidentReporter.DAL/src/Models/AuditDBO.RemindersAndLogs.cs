/*
 * Groups plain data shapes for audit responses, reminders, reminder delivery, UID format settings,
 * audit-log snapshots and table check configuration, and none of them has logic. The reminder
 * shapes are a stored definition, a per-user status row, and a flattened row that carries audit,
 * site, organisation and user contact fields alongside channel flags. Values move between these
 * shapes only through code outside these classes.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Extends the base audit with display names and checks. ConfigChecks holds the checks as text
    /// and ConfigChecksJson holds them as a typed AuditCheckConfig, and nothing here keeps the two
    /// in step.
    /// </summary>
    public class AuditResponseDBO : AuditDBO
    {
        public string ConfigChecks { get; set; }
        public AuditCheckConfig ConfigChecksJson { get; set; }
        public string SiteName { get; set; }
        public string AuditTypeName { get; set; }
        public string AuditStatusName { get; set; }
        public string AuditPastStatusName { get; set; }
        public string RaisedByName { get; set; }
        public List<AuditReminderDTO> AuditReminders { get; set; }
    }

    public class AuditReminderDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int AuditId { get; set; }
        public string UserIdRaw { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        /// <summary>
        /// Notification, Email and Whatsapp are independent flags, so any mix can be set, including
        /// none.
        /// </summary>
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int ReminderTime { get; set; }
        public string AuditUid { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public bool Status { get; set; }
        /// <summary>
        /// UserId is excluded from EF mapping, so the list is neither saved nor loaded with the
        /// entity. UserIdRaw is the text user field beside it, and the two agree only if callers
        /// keep them so.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<int> UserId { get; set; }
    }

    public class AuditReminderStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int AuditId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        /// <summary>
        /// TriggeredOn, CreatedOn and ModifiedOn default to the UTC time at construction and stay
        /// that way unless a caller overwrites them. ReminderTriggerDate has no default and starts
        /// as DateTime.MinValue.
        /// </summary>
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }

    public class AuditReminderNotificationDBO
    {
        public int Id { get; set; }
        public string AuditUid { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// DueDate is nullable and DueDateFormatted is separate text. Nothing here derives one from
        /// the other, so the text can be empty while DueDate has a value.
        /// </summary>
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
        public string OrganisationShortCode { get; set; }
        public string AuditName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string CountryCode { get; set; }
        public int AuditId { get; set; }
    }

    public class AuditUIDFormatOptions
    {
        /// <summary>
        /// Holds settings only. Neither list is initialised, so Attributes and OptionalAttributes
        /// are null until assigned.
        /// </summary>
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }
    public class AuditLogAuditTypeDTO
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string SiteNames { get; set; }
        public JToken Configuration { get; set; }
    }

    public class AuditLogAuditDTO
    {
        public string Site { get; set; }
        public string AuditType { get; set; }
        public string AuditName { get; set; }
        public string Auditor { get; set; }
        public string ExternalAuditors { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// StartDate and EndDate are text while DueDate is a nullable DateTime, so only the due
        /// date keeps a typed value.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string AuditDescription { get; set; }
        public string AuditScope { get; set; }
        public DateTime? DueDate { get; set; }
    }

    public class TableConfig
    {
        public TableCheckConfiguration CheckConfiguration { get; set; }
        /// <summary>
        /// Each row is a string-to-string dictionary, so every cell is text whatever
        /// ColumnItem.Type says.
        /// </summary>
        public List<Dictionary<string, string>> Rows { get; set; }
    }

    public class TableCheckConfiguration
    {
        public List<ColumnItem> ColumnsItems { get; set; }
    }

    public class ColumnItem
    {
        public string Field { get; set; }
        public string Header { get; set; }
        public string Type { get; set; }
        public bool Editable { get; set; }
        public bool Required { get; set; }
    }

    public class AuditorReminderDTO
    {
        public int AuditorId { get; set; }
        public int AuditId { get; set; }
        public int? AuditorUserId { get; set; }
        public string AuditorDisplayName { get; set; }
    }

}
