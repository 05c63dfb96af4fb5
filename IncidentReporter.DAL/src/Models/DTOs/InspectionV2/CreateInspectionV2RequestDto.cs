using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.InspectionV2
{
    /// <summary>
    /// DTO for creating a new InspectionV2 record.
    /// </summary>
    public class CreateInspectionV2RequestDto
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
        /// Gets or sets the start trigger that initiated this record.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

        /// <summary>
        /// Gets or sets the actor context values.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
