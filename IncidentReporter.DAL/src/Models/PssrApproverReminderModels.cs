/*
 * Three shapes around a PssrId: an approver link, a checks response whose Checks is a parsed
 * JToken, and the reminder payload that clients send.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class PssrApproverDBO
    {
        public int Id { get; set; }
        public int PssrId { get; set; }
        /// <summary>
        /// MimetoRoleId is nullable while UserId is not, so a row always has a UserId value (0 if
        /// unset) and may lack a role.
        /// </summary>
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class PssrCheckResponseDTO
    {
        public int Id { get; set; }
        public int PssrId { get; set; }
        /// <summary>
        /// A JToken can hold any JSON value, whether object, array or scalar, so readers must check
        /// its type before indexing into it.
        /// </summary>
        public JToken Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Client shape of a reminder, without ids or audit fields.
    /// </summary>
    public class PssrReminderDTO
    {
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int ReminderTime { get; set; }
        public string PssrUid { get; set; }
    }
}
