using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class MocCheckDBO
    {
        public string Checks { get; set; }
        public int CreatedBy { get; set; }
        public int MocId { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class MocCheckResponseDTO
    {
    }

    public class MocReminderDTO
    {
        public int Days { get; set; }
        public string Email { get; set; }
        public int Hours { get; set; }
        public string Minutes { get; set; }
        public string MocUid { get; set; }
        public string Notification { get; set; }
        public DateTime ReminderTime { get; set; }
        public int UserId { get; set; }
        public string Whatsapp { get; set; }
    }
}
