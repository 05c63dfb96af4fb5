/*
 * Request body for starting a Safety Kaizen V2 entry. It holds a site id, a category id and a
 * required start trigger, plus optional checks as raw JSON of any shape and an optional map from
 * string keys to lists of integer ids.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2
{
    // ── Request: Create Safety Kaizen V2 ─────────────────────────────────────
    public class CreateSafetyKaizenV2RequestDto
    {
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "SiteId is required.")]
        public int SiteId { get; set; }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "CategoryId is required.")]
        public int CategoryId { get; set; }

        public JToken? Checks { get; set; }
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

        public Dictionary<string, List<int>>? ActorContext { get; set; }
    }
}
