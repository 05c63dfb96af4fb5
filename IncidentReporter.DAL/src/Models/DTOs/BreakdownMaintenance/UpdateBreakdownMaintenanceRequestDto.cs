using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance
{
    /// <summary>
    /// DTO for updating an existing Breakdown/Maintenance record.
    /// </summary>
    public class UpdateBreakdownMaintenanceRequestDto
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
        /// Gets or sets the Breakdown/Maintenance checks as JSON.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Optional due date for the update, with no Required attribute. A request without it
        /// carries null, and the DTO alone cannot tell "not sent" from "clear the date".
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets the trigger/action event that triggered this update.
        /// </summary>
        public string Trigger { get; set; }

        /// <summary>
        /// Gets or sets the comments for this update.
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Gets or sets the actor context values.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
