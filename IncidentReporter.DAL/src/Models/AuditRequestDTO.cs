/*
 * Input for creating an audit: site, type and status ids, dates and rating, task and inspection
 * ids to link, internal and external auditors, reminders, leads and auditees, and the check
 * configuration as raw JSON.
 */
using IncidentReporter.DAL.Models.DTOs;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditRequestDTO
    {
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int AuditTypeId { get; set; }
        public int AuditStatusId { get; set; }
        public string Description { get; set; }
        public string Scope { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal? AuditRating { get; set; }
        public List<int> TaskIds { get; set; }
        public List<int> InspectionIds { get; set; }
        /// <summary>
        /// Kept as a Newtonsoft JToken, so any JSON shape is accepted without binding it to
        /// AuditCheckConfig.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Checks { get; set; }
        public List<int> AuditorUserIds { get; set; }
        public List<string> ExternalAuditorNames { get; set; }
        public List<AuditReminderDTO> AuditReminders { get; set; }
        public List<AuditReminderDBO> RemindersConfig { get; set; }
        public DateTime DueDate { get; set; }
        /// <summary>
        /// These three start as empty lists, so they read as null only if a caller or payload sets
        /// them to null.
        /// </summary>
        public List<int> AuditLeads { get; set; } = new List<int>();
        public List<int> Auditees { get; set; } = new List<int>();
        public List<string> ExternalAuditLeadNames { get; set; } = new List<string>();
    }
}
