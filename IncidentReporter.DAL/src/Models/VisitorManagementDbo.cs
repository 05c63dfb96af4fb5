/*
 * Plain data holders for visitor management: a gate OTP row tied to a visitor record and a user,
 * an audit entry pairing a JSON checks token with a state, and the visitor record itself. The OTP
 * row points at the visitor record through VisitorManagementId.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IncidentReporter.DAL.Models
{
    public class VisitorGateOtpDbo
    {
        /// <summary>
        /// Id is nullable here, unlike the other models' keys, so an OTP row can exist in code
        /// before it has an id.
        /// </summary>
        public int? Id { get; set; }
        public int VisitorManagementId { get; set; }
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public string Otp { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// ExpiresOn is a separate timestamp from CreatedOn; nothing in this class compares them,
        /// so any expiry check has to happen where the row is used.
        /// </summary>
        public DateTime ExpiresOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class AuditLogVisitorManagementDbo
    {
        public JToken Checks { get; set; }
        /// <summary>
        /// State is plain text alongside the checks, so an audit entry records which state the
        /// checks belong to.
        /// </summary>
        public string State { get; set; }
    }

    public class VisitorManagementDbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string VisitorState { get; set; }
        public int VisitorStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Both user ids are nullable, so a visit can be recorded without a linked host user or
        /// visitor user.
        /// </summary>
        public int? PersonToVisitUserId { get; set; }
        public int? VisitorUserId { get; set; }
        /// <summary>
        /// PassOtp is a string on the visit record itself, apart from the OTP rows in
        /// VisitorGateOtpDbo, and starts null until set.
        /// </summary>
        public string PassOtp { get; set; }
    }
}
