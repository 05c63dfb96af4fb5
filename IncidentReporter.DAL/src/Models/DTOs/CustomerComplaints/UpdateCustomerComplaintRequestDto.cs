/*
 * Carries the input for editing a customer complaint; unlike the create request, the trigger is
 * optional and is named Trigger, not StartTrigger.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class UpdateCustomerComplaintRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int ConfigurationId { get; set; }

        public List<int> AssignedTo { get; set; }

        /// <summary>
        /// Holds any JSON value and stays null when the field is left out.
        /// </summary>
        public JToken Checks { get; set; }

        public string Trigger { get; set; }
        public string Comments { get; set; }
    }
}
