/*
 * Stores an investigation's checks both as the raw string and as a parsed
 * InvestigationCheckConfig, with audit and record status fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationCheckDBO
    {
        public int Id { get; set; }
        public int InvestigationId { get; set; }
        public string ChecksString { get; set; }
        /// <summary>
        /// This type does not link ChecksJson to ChecksString, so each one is set on its own.
        /// </summary>
        public InvestigationCheckConfig ChecksJson { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}
