/*
 * Carries the summary fields of a customer complaint configuration for a response, without the
 * JSON configuration or the site ids that the full response type adds.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class BaseCustomerComplaintConfigurationResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
