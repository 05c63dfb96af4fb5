/*
 * Update request for a risk assessment in which every field is nullable, so an omitted field stays
 * null rather than taking a default value.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UpdateRiskAssessmentDTO
    {
        // Basic fields
        public string? Title { get; set; }
        /// <summary>
        /// DepartmentId and CompanyId are single optional ids, unlike the id lists in the filter.
        /// </summary>
        public int? DepartmentId { get; set; }
        public int? CompanyId { get; set; }
        public DateTime? NextRevisionDate { get; set; }
        public DateTime? DueDate { get; set; }
        public int? RiskAssessmentStatusId { get; set; }

        // Activity config
        public RiskAssessmentActivityConfigDTO? RiskAssessmentActivityConfig { get; set; }

        // Task association
        public List<int>? TaskIds { get; set; }

        // UI reminders
        public List<RiskAssessmentReminderDTO>? RiskAssessmentReminders { get; set; }

        // DB-backed reminders config
        public List<RiskAssessmentReminderDBO>? RemindersConfig { get; set; }

        // Revision number
        public decimal? RevisionNumber { get; set; }

        // Comment request (history comment + attachments)
        public CreateRiskAssessmentCommentRequestDTO? CommentRequest { get; set; }
        public int? AspectImpactId { get; set; }
        
        /// <summary>
        /// Approvers use the request DTO here, while the response side uses
        /// RiskAssessmentApproverResponseDTO.
        /// </summary>
        public List<RiskAssessmentApproverRequestDTO>? Approvers { get; set; }
    }
}
