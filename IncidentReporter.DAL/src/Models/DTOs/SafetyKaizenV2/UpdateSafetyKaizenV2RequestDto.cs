using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2
{
    /// <summary>
    /// Request DTO for updating a Safety Kaizen V2 record and executing a workflow transition.
    /// Owns the core inspection fields (SiteId, CategoryId, Checks) for update.
    /// </summary>
    public class UpdateSafetyKaizenV2RequestDto
    {
        /// <summary>
        /// [Required] on a non-nullable int always passes, since a missing SiteId binds as 0; a
        /// zero id has to be rejected elsewhere.
        /// </summary>
        [Required(ErrorMessage = "SiteId is required.")]
        public int SiteId { get; set; }

        /// <summary>
        /// Like SiteId, a missing CategoryId arrives as 0 and still passes [Required].
        /// </summary>
        [Required(ErrorMessage = "CategoryId is required.")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Held as a raw JSON token, so any shape the client sends reaches the service without
        /// model binding checking it.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Names the workflow transition to run; it carries no validation attribute, so it may
        /// arrive null or empty.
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
