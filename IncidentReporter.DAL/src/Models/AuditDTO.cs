/*
 * Read model for one audit, including each audit in AuditListDTO: the stored ids with their
 * resolved display names, counts of linked tasks and inspections, joined name strings for each
 * role, and scoring figures.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        public string Scope { get; set; }
        public int AuditTypeId { get; set; }
        public int SiteId { get; set; }
        public int StatusId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int OrganisationId { get; set; }
        public List<AuditorDTO> Auditors { get; set; }
        /// <summary>
        /// Only the counts are carried here, not the task or inspection ids themselves.
        /// </summary>
        public int TaskCount { get; set; }
        public int InspectionCount { get; set; }
        public string CreatedByName { get; set; }
        public string AuditTypeName { get; set; }
        public string SiteName { get; set; }
        public string StatusName { get; set; }
        public decimal? AuditRating { get; set; }
        /// <summary>
        /// Each role's names come as a single string, not as a list.
        /// </summary>
        public string AllAuditorNames { get; set; }
        public string AllAuditLeadsNames { get; set; }
        public string AllAuditeesNames { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// The scores are doubles while AuditRating is a decimal, so comparing or combining them
        /// needs an explicit conversion.
        /// </summary>
        public double ObtainedScore { get; set; }
        public double TotalScore { get; set; }
        public double TotalPercentage { get; set; }
        public string ExternalAuditLeadNames { get; set; }

    }
}
