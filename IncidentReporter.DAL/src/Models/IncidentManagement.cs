/*
 * Data for the incident management area: checks saved against an incident, and the approvers
 * assigned to one. Both classes key to their incident through IncidentManagementIncidentId and
 * carry audit fields and a RecordStatus.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementDBO
    {
        public IncidentManagementDBO()
        {
        }
    }

    // ============================================
    // Incident Check DBO
    // ============================================
    public class IncidentCheckDBO
    {
        public int Id { get; set; }
        public int IncidentManagementIncidentId { get; set; }
        /// <summary>
        /// The checks are held twice, as a string and as a JToken, and nothing in this class keeps
        /// the two in step.
        /// </summary>
        public string ChecksString { get; set; }
        public JToken ChecksJson { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    // ============================================
    // Incident Approver DBO
    // ============================================
    public class IncidentApproverDBO
    {
        public int Id { get; set; }
        public int IncidentManagementIncidentId { get; set; }
        public int MimetoRoleId { get; set; }
        /// <summary>
        /// UserId is nullable and may be null when the approver is known only by EmailAddress.
        /// </summary>
        public int? UserId { get; set; }
        public string ApproverName { get; set; }
        /// <summary>
        /// An outside approver named by e-mail (no user account).
        /// </summary>
        public string EmailAddress { get; set; }
        public int? ApprovalStatusId { get; set; }
        public bool IsApproved { get; set; }
        /// <summary>
        /// Sequence and LevelOfApprover are separate values, an int position and an
        /// IncidentApproverLevel, with LevelOfApproverString holding the level as text.
        /// </summary>
        public int Sequence { get; set; }
        public IncidentApproverLevel LevelOfApprover { get; set; }
        public string LevelOfApproverString { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        // Optional fields for joins
        public string UserName { get; set; }
        public string MimetoRoleName { get; set; }
    }
}
