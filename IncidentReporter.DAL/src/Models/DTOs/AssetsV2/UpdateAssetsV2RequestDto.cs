/*
 * Request body for updating an AssetsV2 record. Only SiteId and CategoryId carry Required, so
 * Checks, Trigger, Comments and ActorContext may all be omitted and then stay null.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.AssetsV2
{
    public class UpdateAssetsV2RequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
