/*
 * Input for updating a safety alert: site and category are marked required. Everything else is
 * optional, including the checks JSON, section files as a JSON array, a trigger, comments and an
 * actor context map.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts
{
    public class UpdateSafetyAlertRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public string Description { get; set; }
        public DateTime? AlertTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Bare user ids, unlike the id and name pairs in the response.
        /// </summary>
        public List<int> AssignedTo { get; set; }
        public JToken Checks { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }
        public JArray SectionFiles { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
