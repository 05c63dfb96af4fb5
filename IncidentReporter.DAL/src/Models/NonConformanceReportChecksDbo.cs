/*
 * Data row linking a non-conformance report and an organisation to three check strings: checks,
 * action checks and list-page checks. It also holds creation and modification stamps, a record
 * status and a transition history string.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class NonConformanceReportChecksDbo
    {
        public int Id { get; set; }
        public int NonConformanceReportId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        /// <summary>
        /// Excluded from schema mapping, so the parsed JSON lives only in memory once code assigns
        /// it.
        /// </summary>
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
