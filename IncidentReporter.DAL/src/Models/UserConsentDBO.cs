/*
 * Records one user's consent state for an organisation, the medium used, a reference id, a
 * MessageSID, and audit times and authors.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class UserConsentDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrgId { get; set; }
        public UserConsentStatus ConsentStatus { get; set; }
        public UserConsentMedium NotificationMedium { get; set; }
        public string ReferenceId { get; set; }
        /// <summary>
        /// ConsentedOn is nullable, but CreatedOn and ModifiedOn are not, so those two read
        /// DateTime.MinValue until they are set.
        /// </summary>
        public DateTime? ConsentedOn { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string MessageSID { get; set; }
        public string OrgName { get; set; }
    }
}
