/*
 * Maps a stored row of inspection checks, held as JSON text in three columns, with transition
 * history, audit fields and a record status. ChecksJson is marked NotMapped, so it is excluded
 * from the table mapping and only carries a parsed token in memory.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;


namespace IncidentReporter.DAL.Models
{
    public class InspectionV2ChecksDbo
    {
        public int Id { get; set; }
        public int InspectionId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Checks, ActionChecks and ListPageChecks are raw strings, and nothing in this class
        /// parses them into ChecksJson.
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
