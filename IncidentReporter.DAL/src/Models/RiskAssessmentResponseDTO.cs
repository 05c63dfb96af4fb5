/*
 * Risk assessment row extended with joined names for department, company, organisation, site,
 * creator, status and type. It also adds a due date, reminders, approvers, a pending-with text and
 * risk-level counts.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentResponseDTO : RiskAssessmentDBO
    {
        // Navigation / denormalized fields
        public string? DepartmentName { get; set; }
        public string? CompanyName { get; set; }
        public string? OrganisationName { get; set; }
        public string? SiteName { get; set; }
        public string? CreatedByName { get; set; }
        public string? RiskAssessmentStatusName { get; set; }
        public string? RiskAssessmentTypeName { get; set; }

        // Additional metadata
        public DateTime? DueDate { get; set; }

        // Reminders / approvers
        public List<RiskAssessmentReminderDTO>? RemindersConfig { get; set; }
        /// <summary>
        /// Approvers is not nullable and has no initialiser, so it is null unless a caller assigns
        /// it.
        /// </summary>
        public List<RiskAssessmentApproverResponseDTO> Approvers { get; set; }
        public string? PendingWith { get; set; }
        /// <summary>
        /// These are the same nullable high, medium and low counts as in the activity
        /// configuration.
        /// </summary>
        public int? HighRRCount { get; set; }
        public int? MediumRRCount { get; set; }
        public int? LowRRCount { get; set; }
        public int? HighResidualRiskCount { get; set; }
        public int? MediumResidualRiskCount { get; set; }
        public int? LowResidualRiskCount { get; set; }
    }
}
