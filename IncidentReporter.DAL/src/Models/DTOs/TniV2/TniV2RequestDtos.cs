using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.TniV2
{
    /// <summary>
    /// Request DTO for creating a new TNI V2 record via the workflow start trigger.
    /// </summary>
    public class CreateTniV2RequestDto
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
        /// [Required] rejects a null or empty start trigger.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }

    /// <summary>
    /// Request DTO for updating a TNI V2 record and executing a workflow transition.
    /// </summary>
    public class UpdateTniV2RequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }
        public string Trigger { get; set; }
        /// <summary>
        /// Trigger and Comments are optional and may be null.
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Optional actor-context wizard selections for multi-actor transitions.
        /// Keys are state names; values are lists of selected user IDs to scope actor resolution.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
