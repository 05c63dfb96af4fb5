/*
 * Input for editing an existing audit chosen by Id. It carries the main fields used when creating
 * an audit plus a comment, an optional due date, and external lead names both as a list and as a
 * serialised string.
 */
using IncidentReporter.DAL.Models.DTOs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UpdateAuditRequestDto
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        public int AuditStatusId { get; set; }
        public string Name { get; set; }
        public int AuditTypeId { get; set; }
        public string Scope { get; set; }
        public string Description { get; set; }
        public string Comment { get; set; }
        public List<int> Auditors { get; set; }
        public List<string> ExternalAuditorNames { get; set; }
        public Newtonsoft.Json.Linq.JToken Checks { get; set; }
        public List<int> TaskIds { get; set; }
        public List<int> InspectionIds { get; set; }
        /// <summary>
        /// Nullable here, whereas DueDate in AuditRequestDTO is not, so an update can leave it
        /// null.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public List<AuditReminderDBO> RemindersConfig { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal? AuditRating { get; set; }
        /// <summary>
        /// Holds lead names as one string beside the ExternalAuditLeadNames list, and this type
        /// does not keep the two in step.
        /// </summary>
        public string ExternalAuditLeadNamesSerialized { get; set; }
        /// <summary>
        /// These three start as empty lists.
        /// </summary>
        public List<int> AuditLeads { get; set; } = new List<int>();
        public List<int> Auditees { get; set; } = new List<int>();
        public List<string> ExternalAuditLeadNames { get; set; } = new List<string>();
    }
}
