/*
 * Carries the input for creating a complaint configuration: a validated name, site ids and a
 * free-form JSON payload.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class CreateCustomerComplaintConfigurationRequestDto
    {
        /// <summary>
        /// Required rejects a null, empty or whitespace-only name, and MaxLength(200) rejects any
        /// name over 200 characters.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(200, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }
        
        public List<int> SiteIds { get; set; }
        
        public JToken Configuration { get; set; }
    }
}
