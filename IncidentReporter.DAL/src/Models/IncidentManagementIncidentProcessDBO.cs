/*
 * Plain data holder pairing one incident id with one process list id, plus audit fields, a status
 * and a process name.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Links an incident to a process list entry.
    /// </summary>
    public class IncidentManagementIncidentProcessDBO
    {
        public int Id { get; set; }
        public int IncidentId { get; set; }
        public int ProcessListId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Modification time and user are nullable, while creation time and user always hold a
        /// value.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string ProcessName { get; set; }
    }
}
