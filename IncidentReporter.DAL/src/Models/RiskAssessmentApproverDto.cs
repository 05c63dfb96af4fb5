/*
 * Three shapes of one risk assessment approver: a stored row with audit fields and name fields, a
 * create request without the assessment id or audit fields, and a response that renames Id and
 * UserId to ApproverId and ApproverUserId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentApproverDBO
    {
        public int Id { get; set; }
        public int RiskAssessmentId { get; set; }
        public int MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        /// <summary>
        /// The level is kept twice, as the RiskAssessmentApproverLevel enum and as
        /// LevelOfApproverString, and nothing in this type ties the two together.
        /// </summary>
        public RiskAssessmentApproverLevel LevelOfApprover { get; set; }
        public string LevelOfApproverString { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// Uses RecordStatus, the same type the other stored rows in these models use for their
        /// status.
        /// </summary>
        public RecordStatus Status { get; set; }
        // For joined user name
        public string UserName { get; set; }
        public string MimetoRoleName { get; set; }
    }

    // Request DTO for API create
    public class RiskAssessmentApproverRequestDTO
    {
        public int Id { get; set; }
        public int MimetoRoleId { get; set; }
        public int UserId { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public RiskAssessmentApproverLevel LevelOfApprover { get; set; }
        /// <summary>
        /// Carries an Id and no RiskAssessmentId, so the assessment must come from elsewhere in the
        /// request.
        /// </summary>
        public string LevelOfApproverString { get; set; }
    }

    // Response DTO for FE (send object, not encoded IDs)
    public class RiskAssessmentApproverResponseDTO
    {
        public int ApproverId { get; set; }
        public int RiskAssessmentId { get; set; }
        public int MimetoRoleId { get; set; }
        public bool IsApproved { get; set; }
        public int Sequence { get; set; }
        public RiskAssessmentApproverLevel LevelOfApprover { get; set; }
        public int ApproverUserId { get; set; }
        public string ApproverName { get; set; }
        /// <summary>
        /// The only audit field the response keeps; it stays nullable as on the stored row.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
    }
}
