using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.HiraV2
{
    /// <summary>
    /// Request DTO for creating a new HIRA V2 record.
    /// Maps to the inputs required for the start transition.
    /// </summary>
    public class CreateHiraV2RequestDto
    {
        /// <summary>
        /// Non-nullable ints satisfy [Required] even when absent, so 0 gets through.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }

        /// <summary>
        /// Only StartTrigger gets a real check from [Required], which rejects null and empty
        /// strings by default.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }

    /// <summary>
    /// Request DTO for updating an existing HIRA V2 record.
    /// Enforces validation on SiteId and CategoryId.
    /// </summary>
    public class UpdateHiraV2RequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Checks has no validation attribute and may be null.
        /// </summary>
        public JToken Checks { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Maps a state name to chosen user IDs; it is optional and may be null.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
