/*
 * Models one stored approver row of an investigation, with role, optional user, approval state and
 * time, sequence, approval level, and audit and record status fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationApproverDBO
    {
        public int Id { get; set; }
        public int InvestigationId { get; set; }
        public int MimetoRoleId { get; set; }
        /// <summary>
        /// Nullable, so a row can name a role id without a user id.
        /// </summary>
        public int? UserId { get; set; }
        public string ApproverName { get; set; }
        public bool IsApproved { get; set; }
        public DateTime? ActionDate { get; set; }
        public int Sequence { get; set; }
        /// <summary>
        /// Holds the enum value, while LevelOfApproverString carries a text form beside it. This
        /// type does not keep the two in step.
        /// </summary>
        public InvestigationApproverLevel LevelOfApprover { get; set; }
        public string LevelOfApproverString { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public string MimetoRoleName { get; set; }
    }
}
