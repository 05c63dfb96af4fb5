using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment
{
    /// <summary>
    /// DTO for creating a new Last Minute Risk Assessment record.
    /// </summary>
    public class CreateLastMinuteRiskAssessmentRequestDto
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
        /// Gets or sets the start trigger that initiated this record.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
