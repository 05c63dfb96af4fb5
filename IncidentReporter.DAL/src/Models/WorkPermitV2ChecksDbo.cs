/*
 * Maps stored checks for a work permit: three JSON text columns, transition history text, audit
 * fields and a record status. ChecksJson is NotMapped, so it only carries a parsed token in
 * memory.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitV2ChecksDbo
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// The check columns are raw strings, and nothing here parses them into ChecksJson.
        /// </summary>
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }

        [NotMapped]
        public JToken ChecksJson { get; set; }

        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string TransitionHistory { get; set; }
    }
}
