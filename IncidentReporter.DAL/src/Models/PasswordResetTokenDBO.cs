/*
 * Stored record of a password reset request for one user. It holds the token, the medium it was
 * sent through, its expiry, the time of reset, the reset and record status, and audit fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class PasswordResetTokenDBO
    {
        public int? Id { get; set; }
        public int UserId { get; set; }
        public int? OrgId { get; set; }
        public string OrganisationName { get; set; }
        public PasswordResetStatus ResetStatus { get; set; }
        public string NotificationMedium { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// ExpiresOn is required, while ResetOn is nullable and can stay empty.
        /// </summary>
        public DateTime ExpiresOn { get; set; }
        public DateTime? ResetOn { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
