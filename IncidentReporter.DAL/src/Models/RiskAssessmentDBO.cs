/*
 * Two shapes for risk assessments. The stored record holds identity, organisation, classification
 * ids, revision, status, audit fields, task count, attachments and activity config. The create
 * request carries only caller-supplied fields plus task ids, reminders and approvers. The request
 * has no Id, Uid, OrganisationId or audit fields, so those are not set through it.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentDBO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public string Title { get; set; }
        public string DocumentNumber { get; set; }
        public int? DepartmentId { get; set; }
        public int? CompanyId { get; set; }
        public int RiskAssessmentTypeId { get; set; }
        public int? SiteId { get; set; }
        public DateTime? NextRevisionDate { get; set; }
        /// <summary>
        /// Decimal, so a revision such as 1.5 is held exactly.
        /// </summary>
        public decimal? RevisionNumber { get; set; }
        public int? RiskAssessmentStatusId { get; set; }
        public RecordStatus Status { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// A plain count, while the create request carries the task ids themselves.
        /// </summary>
        public int TaskCount { get; set; }
        public DateTime? PublishedDate { get; set; }
        public List<RiskAssessmentAttachmentDTO> Attachments { get; set; }
        public RiskAssessmentActivityConfigDTO RiskAssessmentActivityConfig { get; set; }
        public DateTime? DueDate { get; set; }
        public int? RiskScore { get; set; }
        public int? AspectImpactId { get; set; }
        public string ApprovedByNames { get; set; }
    }

    public class CreateRiskAssessmentDTO
    {
        public string Title { get; set; }
        public int? DepartmentId { get; set; }
        public int? CompanyId { get; set; }
        public int RiskAssessmentTypeId { get; set; }
        public int? SiteId { get; set; }
        public DateTime? NextRevisionDate { get; set; }
        /// <summary>
        /// A required int here, while the stored record's RiskAssessmentStatusId is nullable.
        /// </summary>
        public int RiskAssessmentStatusId { get; set; }
        public decimal? RevisionNumber { get; set; }
        public RiskAssessmentActivityConfigDTO RiskAssessmentActivityConfig { get; set; }
        public List<int> TaskIds { get; set; }
        /// <summary>
        /// Reminders arrive in two separate lists with different element types,
        /// RiskAssessmentReminderDTO and RiskAssessmentReminderDBO.
        /// </summary>
        public List<RiskAssessmentReminderDTO> RiskAssessmentReminders { get; set; }
        public List<RiskAssessmentReminderDBO> RemindersConfig { get; set; }
        public DateTime? DueDate { get; set; }
        public List<RiskAssessmentApproverRequestDTO> Approvers { get; set; }
        public int? AspectImpactId { get; set; }
    }
}
