/*
 * Shapes one visitor row for output: ids with matching display names, visit times, audit fields
 * and status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class VisitorsResponseDTO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }

        public int OrganisationId { get; set; }
        /// <summary>
        /// Nullable here, though UserOrganisationVisitorDBO holds it as a plain int.
        /// </summary>
        public int? PersonToVisitUserId { get; set; }
        public string PersonToVisitName { get; set; }
        public string OrganisationName { get; set; }
        public string PurposeOfVisit { get; set; }
        public DateTime? VisitorEntryTime { get; set; }
        public DateTime? VisitorExpectedExitTime { get; set; }
        public DateTime? VisitorActualExitTime { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public VisitorStatus VisitorStatus { get; set; }
        /// <summary>
        /// Defaults to 1 through its initializer, and a value set in an object initializer
        /// overrides that default.
        /// </summary>
        public Byte Status { get; set; } = 1;
        
    }
   
}
