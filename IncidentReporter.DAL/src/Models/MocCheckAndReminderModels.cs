/*
 * The MOC checks row as it is written and as it is returned, plus the client's reminder shape. On
 * the write row, Checks is a string; the response parses it into a Newtonsoft JToken, so any JSON
 * shape passes through unchanged. The reminder DTO lists its users and channels.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class MocCheckDBO
    {
        /// <summary>
        /// The write row has no Id or dates; it carries only the creator, the modifier, the checks
        /// text and a status.
        /// </summary>
        public string Checks { get; set; }
        public int CreatedBy { get; set; }
        public int MocId { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class MocCheckResponseDTO
    {
        public int Id { get; set; }
        public int MocId { get; set; }
        /// <summary>
        /// This is a JToken, so it can be an object, an array or a primitive, depending on the
        /// stored text.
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
    public class MocReminderDTO
    {
        /// <summary>
        /// This is a list of user ids, even though the name is singular.
        /// </summary>
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        /// <summary>
        /// ReminderTime is held beside the separate Days, Hours and Minutes fields, and nothing
        /// here derives one from the others.
        /// </summary>
        public int ReminderTime { get; set; }
        public string MocUid { get; set; }
    }
}
