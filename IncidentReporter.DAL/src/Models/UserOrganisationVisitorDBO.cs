/*
 * Stores one visitor's visit to an organisation, with host, purpose, and the entry, expected exit
 * and actual exit times.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class UserOrganisationVisitorDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public int PersonToVisitUserId { get; set; }
        public string PurposeOfVisit { get; set; }
        /// <summary>
        /// All three times are nullable, so a row can exist before entry or exit is recorded.
        /// </summary>
        public DateTime? VisitorEntryTime { get; set; }
        public DateTime? VisitorExpectedExitTime { get; set; }
        public DateTime? VisitorActualExitTime { get; set; }
        public RecordStatus Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        
        
        
        
    }
}
