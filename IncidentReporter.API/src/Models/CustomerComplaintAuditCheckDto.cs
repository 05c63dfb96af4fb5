using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// One answered check of a customer complaint, flattened out of its section for the audit log
    /// (CustomerComplaintsBLL.FlattenChecks).
    /// </summary>
    public class CustomerComplaintAuditCheckDto
    {
        public string SectionName { get; set; }
        public string FieldName { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public List<CustomerComplaintOptionDto> CheckOptions { get; set; }
    }
}
