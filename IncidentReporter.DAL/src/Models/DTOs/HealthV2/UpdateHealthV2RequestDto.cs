using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.HealthV2
{
    /// <summary>
    /// Request DTO for updating an existing health V2 record.
    /// </summary>
    public class UpdateHealthV2RequestDto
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
        /// Workflow transition trigger name to advance the record to the next state
        /// (e.g. submit, approve, reject).
        /// </summary>
        public string Trigger { get; set; }

        /// <summary>
        /// Actor-action comments from the workflow UI
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Dynamic actors (role / position / creator) for the transition.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
