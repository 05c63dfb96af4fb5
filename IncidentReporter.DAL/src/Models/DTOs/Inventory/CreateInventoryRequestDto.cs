/*
 * Request body to create an inventory record spanning a list of sites, with free-form JSON checks
 * and a start trigger.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Inventory
{
    public class CreateInventoryRequestDto
    {
        /// <summary>
        /// Required rejects only a null list; an empty list still passes validation.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public List<int> SiteIds { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
