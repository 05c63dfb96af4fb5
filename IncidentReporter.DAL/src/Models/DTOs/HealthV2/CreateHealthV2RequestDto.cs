using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.HealthV2
{
    /// <summary>
    /// Request DTO for creating health V2 record
    /// </summary>
    public class CreateHealthV2RequestDto
    {
        /// <summary>
        /// Site identifier
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        /// <summary>
        /// Category identifier within the site
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Optional dynamic checks/JSON data
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Initial workflow trigger name (required).
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

    }
}
