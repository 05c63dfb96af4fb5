/*
 * Detail view of one audit: each id paired with its resolved name, the linked task, inspection and
 * auditor ids, auditor and external names, leads and auditees, and the checks.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditResponseDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A single external auditor name, kept apart from the ExternalAuditors list further down.
        /// </summary>
        public string ExternalAuditorName { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int AuditTypeId { get; set; }
        public string AuditTypeName { get; set; }
        public int StatusId { get; set; }
        public string AuditStatusName { get; set; }
        public string Description { get; set; }
        public string Scope { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public decimal? AuditRating { get; set; }
        public List<int> TaskIds { get; set; }
        public List<int> InspectionIds { get; set; }
        public List<int> AuditorUserIds { get; set; }
        public List<string> AuditorUserNames { get; set; }
        /// <summary>
        /// The checks appear in three forms: a raw string, an untyped object and a typed
        /// AuditCheckDTO. Nothing in this type keeps the three in step.
        /// </summary>
        public string ConfigChecks { get; set; }
        public object ConfigChecksJson { get; set; } 
        public List<AuditorDTO> Auditors { get; set; }
        public AuditCheckDTO AuditChecks { get; set; }
        public List<string> ExternalAuditors { get; set; }
        public List<int> AuditLeads { get; set; }
        public List<int> Auditees { get; set; }
        public List<string> ExternalAuditLeadNames { get; set; }
    }

}
