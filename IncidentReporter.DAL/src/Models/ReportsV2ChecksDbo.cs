/*
 * Maps one row of check data tied to a ReportsV2 record through ReportsV2Id, keeping three check
 * sets and the transition history as text beside audit columns and a record status.
 */
using System;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class ReportsV2ChecksDbo
    {
        public int Id { get; set; }

        public int ReportsV2Id { get; set; }

        public int OrganisationId { get; set; }

        public string Checks { get; set; }

        public string ActionChecks { get; set; }

        public string ListPageChecks { get; set; }

        /// <summary>
        /// NotMapped keeps this token out of the column mapping, so it is never loaded or saved
        /// with the row and stays null until code assigns it.
        /// </summary>
        [NotMapped]
        public JToken ChecksJson { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public RecordStatus Status { get; set; }

        public String TransitionHistory { get; set; }
    }
}
