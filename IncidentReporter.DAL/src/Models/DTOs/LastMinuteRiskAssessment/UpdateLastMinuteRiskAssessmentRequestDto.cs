using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment
{
    /// <summary>
    /// DTO for updating an existing Last Minute Risk Assessment record.
    /// </summary>
    public class UpdateLastMinuteRiskAssessmentRequestDto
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
        /// Gets or sets the Last Minute Risk Assessment checks as JSON.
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
