/*
 * Stores an investigation category for an organisation, with its name, short code, a configuration
 * held as a string, and audit and record status fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationCategoryTypeDBO
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public string ShortCode { get; set; }
        public string Configuration { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}
