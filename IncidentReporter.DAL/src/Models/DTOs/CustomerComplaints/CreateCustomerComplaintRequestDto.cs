/*
 * Carries the input for creating a customer complaint: site, configuration, assignees, a JSON
 * block of checks, a start trigger and comments.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class CreateCustomerComplaintRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int ConfigurationId { get; set; }

        public List<int> AssignedTo { get; set; }

        /// <summary>
        /// JToken accepts any JSON shape, whether object, array or single value.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Required fails on null, empty or whitespace-only text.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
        public string Comments { get; set; }
    }
}
