using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.InspectionV2
{
    /// <summary>
    /// DTO for updating an existing InspectionV2 record.
    /// </summary>
    public class UpdateInspectionV2RequestDto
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
        /// Gets or sets the inspection checks as JSON.
        /// </summary>
        public JToken Checks { get; set; }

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
