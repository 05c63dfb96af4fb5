/*
 * Returns one complaint configuration in full, repeating rather than inheriting the fields of
 * BaseCustomerComplaintConfigurationResponseDto and adding the JSON configuration and site ids.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class CustomerComplaintConfigurationResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Typed as JObject, unlike the JToken in the request types, so only a JSON object fits
        /// here, not an array or a bare value.
        /// </summary>
        public JObject Configuration { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<int> SiteIds { get; set; }
    }
}
