/*
 * Data row linking a hira id and an organisation to checks, action checks and list-page checks
 * strings. It carries audit stamps and a record status, but no transition history string.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class HiraV2ChecksDbo
    {
        public int Id { get; set; }
        public int HiraId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        /// <summary>
        /// NotMapped gives this token no column, so it has to be set in code.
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
