/*
 * Carries the input for editing a Fir record, with an optional trigger, comments and actor
 * context.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Fir
{
    public class UpdateFirRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }

        public string Trigger { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Maps string keys to lists of ids; the dictionary stays null when the field is omitted.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
