/*
 * Holds one per-alert, per-organisation record of check data: checks, action checks, list page
 * checks and transition history as raw strings, plus audit fields and RecordStatus.
 */
using System;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Separate SafetyAlertJsonChecks table for storing check templates
    /// </summary>
    public class SafetyAlertChecksDbo
    {
        public int Id { get; set; }
        public int SafetyAlertId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public string TransitionHistory { get; set; }
        
        /// <summary>
        /// NotMapped keeps ChecksJson out of database mapping, so it lives only in memory and is
        /// never read from or written to a column by itself.
        /// </summary>
        [NotMapped]
        public JToken ChecksJson { get; set; }

        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
