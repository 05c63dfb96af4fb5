/*
 * Request body to change an inventory record across a list of sites, with free-form JSON checks,
 * an optional trigger and comments, and an actor context.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Inventory
{
    public class UpdateInventoryRequestDto
    {
        /// <summary>
        /// Required rejects only a null list, so an empty list passes validation.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public List<int> SiteIds { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
