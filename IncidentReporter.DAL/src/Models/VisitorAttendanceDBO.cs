/*
 * Stores one check-in/check-out entry for a visit, together with audit fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class VisitorAttendanceDBO
    {
        public int Id { get; set; }
        public int VisitId { get; set; }
        public DateTime CheckInTime { get; set; }
        /// <summary>
        /// The check-out time and user are nullable while the check-in ones are not, so a row can
        /// hold only a check-in.
        /// </summary>
        public DateTime? CheckOutTime { get; set; }
        public int CheckInBy { get; set; }
        public int? CheckOutBy { get; set; }

        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}
