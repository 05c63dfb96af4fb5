/*
 * Carries one health history entry: the health item and entity it concerns, comment text, creator
 * and modifier details, and record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class HealthHistoryDBO
    {
        public int Id { get; set; }
        public int HealthId { get; set; }
        public int EntityId { get; set; }
        public HealthCommentEntityType EntityType { get; set; }
        public string Comments { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedByPicture { get; set; }
        public string ModifiedByName { get; set; }
        public string Comment { get; set; }
        public string PastTenseName { get; set; }
        /// <summary>
        /// Set to the UTC time of construction unless later assigned.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public RecordStatus Status { get; set; }
    }
}
