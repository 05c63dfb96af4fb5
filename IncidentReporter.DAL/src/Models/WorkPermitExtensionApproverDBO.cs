/*
 * Maps one approver on a work permit extension, tied to both the permit and the extension, with
 * the user, approval flag, optional action date, an int Sequence, audit fields and a record
 * status. ApproverLevel is kept both as an enum and as text, and the two are set separately.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitExtensionApproverDBO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public int ExtensionId { get; set; }
        /// <summary>
        /// MimetoRoleId is nullable, so an approver row need not carry it.
        /// </summary>
        public int? MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public int WorkPermitStatusId { get; set; }
        public DateTime? ActionDate { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public ApproverLevel ApproverLevel { get; set; }
        public string ApproverLevelString { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
