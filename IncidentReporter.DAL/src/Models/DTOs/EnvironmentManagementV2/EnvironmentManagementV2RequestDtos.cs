using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.EnvironmentManagementV2
{
    /// <summary>
    /// Request DTO for creating a new Environment Management V2 record via the workflow start trigger.
    /// </summary>
    public class CreateEnvironmentManagementV2RequestDto
    {
        /// <summary>
        /// A missing int binds as 0 and still passes [Required].
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }

        /// <summary>
        /// Names the workflow start transition; [Required] rejects null and empty.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }

    /// <summary>
    /// Request DTO for updating an Environment Management V2 record and executing a workflow transition.
    /// </summary>
    public class UpdateEnvironmentManagementV2RequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }
        /// <summary>
        /// Optional; no attribute forces a transition name here.
        /// </summary>
        public string Trigger { get; set; }
        public string Comments { get; set; }

        /// <summary>
        /// Optional actor-context wizard selections for multi-actor transitions.
        /// Keys are state names; values are lists of selected user IDs to scope actor resolution.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
