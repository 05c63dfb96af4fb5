/*
 * Request body to change a consequence management record: site, category, free-form JSON checks,
 * an optional trigger and comments, and an actor context mapping string keys to id lists.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ConsequenceManagement
{
    public class UpdateConsequenceManagementRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        /// <summary>
        /// Unlike StartTrigger on create, this has no Required attribute, so it may be null.
        /// </summary>
        public string Trigger { get; set; }
        public string Comments { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
