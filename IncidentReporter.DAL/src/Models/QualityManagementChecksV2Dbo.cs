/*
 * Data row linking a quality management record and an organisation to three check strings: checks,
 * action checks and list-page checks. It also keeps a transition history string, creation and
 * modification stamps and a record status.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class QualityManagementChecksV2Dbo
    {
        public int Id { get; set; }
        public int QualityManagementId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }

        /// <summary>
        /// NotMapped keeps this token out of the schema, so it holds parsed JSON only once code
        /// assigns it.
        /// </summary>
        [NotMapped]
        public JToken ChecksJson { get; set; }
        public string TransitionHistory { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
