/*
 * Database shape of an audit: the organisation and site it belongs to, type and status ids,
 * scheduling dates, rating, reminder settings, and lists of lead and auditee user ids.
 */
using IncidentReporter.DAL.Models.DTOs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditDBO
    {
        public int Id { get; set; }

        public string Uid { get; set; }

        public int OrganisationId { get; set; }

        public int SiteId { get; set; }

        public int AuditTypeId { get; set; }

        public int StatusId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Scope { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public DateTime CreatedOn { get; set; }

        public int CreatedBy { get; set; }

        /// <summary>
        /// This byte Status is a separate property from StatusId above, and setting one does not
        /// change the other.
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// Nullable, so a missing rating is null rather than zero.
        /// </summary>
        public decimal? AuditRating { get; set; }

        public DateTime DueDate { get; set; }

        public List<AuditReminderDTO> AuditReminders { get; set; }

        public List<AuditReminderDBO> RemindersConfig { get; set; }

        public string ExternalAuditLeadNames { get; set; }
        /// <summary>
        /// Both lists default to null here, whereas AuditRequestDTO and UpdateAuditRequestDto start
        /// them as empty lists.
        /// </summary>
        public List<int> AuditLeads { get; set; }
        public List<int> Auditees { get; set; }
    }

}
