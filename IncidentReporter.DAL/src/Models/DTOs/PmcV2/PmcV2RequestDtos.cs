using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.PmcV2
{
    /// <summary>
    /// Request DTO for creating a new PMC V2 record via the workflow start trigger.
    /// </summary>
    public class CreatePmcV2RequestDto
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
        /// Optional; no check that it is later than creation.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// [Required] rejects a null or empty start trigger.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }

    /// <summary>
    /// Request DTO for updating a PMC V2 record and executing a workflow transition.
    /// </summary>
    public class UpdatePmcV2RequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }
        /// <summary>
        /// A null DueDate is indistinguishable from leaving it out of the request.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }

        /// <summary>
        /// Optional actor-context wizard selections for multi-actor transitions.
        /// Keys are state names; values are lists of selected user IDs to scope actor resolution.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
