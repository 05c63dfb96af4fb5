/*
 * Models MOC reminders. A reminder setting names users, an offset in days, hours and minutes, and
 * the channels to use. A status row tracks one user's reminder and its trigger date. A flat
 * notification row joins the reminder to the user's contact details and to MOC, site, category and
 * status data.
 */
using System;
using System.Collections.Generic;
namespace IncidentReporter.DAL.Models
{
    public class MocReminderDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int MocId { get; set; }
        /// <summary>
        /// Users are held both as a list here and as raw text in UserIdRaw; this class does not
        /// keep the two in step.
        /// </summary>
        public List<int> UserId { get; set; }
        /// <summary>
        /// Days, Hours and Minutes are separate fields, and ReminderTime is another int set on its
        /// own, so nothing here derives one from the others.
        /// </summary>
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int ReminderTime { get; set; }
        public string MocUid { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// Status is a bool here, unlike the int status fields on other rows.
        /// </summary>
        public bool Status { get; set; }
        public string UserIdRaw { get; set; }
    }

    public class MocReminderStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int MocId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        /// <summary>
        /// All three timestamps default to UTC now at construction. TriggeredOn and ModifiedOn
        /// therefore start set, even though their types allow null, and become null only when
        /// assigned.
        /// </summary>
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }

    public class MocReminderNotificationDBO
    {
        public int Id { get; set; }
        public string MocUid { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? DueDate { get; set; }
        public int UserId { get; set; }
        public bool NotificationFlag { get; set; }
        public bool EmailFlag { get; set; }
        public bool WhatsAppFlag { get; set; }
        public string UserName {  get; set; }
        public string Email {  get; set; }
        public string WhatsAppNumber { get; set; }
        public DateTime ReminderTriggerDate {  get; set; }
        public int ReminderTime { get; set; }
        public string CountryCode { get; set; }
        public string MocName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string MocCategory { get; set; }
        public DateTime CreatedOn { get; set; }
        public string MocStatusName { get; set; }
        public string CreatedByName { get; set; }
        public string DepartmentName { get; set; }
        public int MocId { get; set; }
    }
}
