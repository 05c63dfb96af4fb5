/*
 * Maps a work permit category row with its organisation, JSON configuration and closure
 * configuration, codes, a badge id, audit fields and an integer status. ConfigurationJson is
 * NotMapped, so it exists only in memory beside the mapped Configuration token.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitCategoryDBO
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public int OrganisationId { get; set; }
        public JToken Configuration { get; set; }
        [NotMapped]
        public string ConfigurationJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
        public string ShortCode { get; set; }
        public JToken ClosureConfiguration { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public int PermitBadgeId { get; set; }
        /// <summary>
        /// OrgId sits beside OrganisationId; both are plain ints and nothing here links them.
        /// </summary>
        public int OrgId { get; set; }
    }
}
