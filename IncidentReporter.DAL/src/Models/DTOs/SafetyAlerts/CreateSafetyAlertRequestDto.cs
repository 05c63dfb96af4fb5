using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts
{
    /// <summary>
    /// DTO for creating a new Safety Alert record.
    /// </summary>
    public class CreateSafetyAlertRequestDto
    {
        /// <summary>
        /// Gets or sets the site identifier.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the category identifier.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the safety alert description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the alert timestamp.
        /// </summary>
        public DateTime? AlertTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the due date.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets the assigned users list.
        /// </summary>
        public List<int> AssignedTo { get; set; }

        /// <summary>
        /// Gets or sets the Safety Alert checks as JSON.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Gets or sets the start trigger that initiated this record.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

        /// <summary>
        /// Gets or sets the section files.
        /// </summary>
        public JArray SectionFiles { get; set; }

        /// <summary>
        /// Gets or sets the actor context values.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
