/*
 * Holds one category configuration with its live and pending JSON text, an unmapped parsed copy,
 * and a flag derived from the pending text.
 */
using System;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class CategoryConfigurationsDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
        public string PendingConfiguration { get; set; }
        [NotMapped]
        public JToken ConfigurationJson { get; set; }
        [NotMapped]
        public bool HasPendingChanges => !string.IsNullOrEmpty(PendingConfiguration);
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string ShortCode { get; set; }
        /// <summary>
        /// Defaults to true, so a new row counts as published unless a caller sets false.
        /// </summary>
        public bool IsPublished { get; set; } = true;
    }

}
