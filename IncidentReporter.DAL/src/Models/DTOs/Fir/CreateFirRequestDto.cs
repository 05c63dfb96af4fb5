/*
 * Carries the input for creating a Fir record: site, category, a JSON block of checks and a
 * required start trigger.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Fir
{
    public class CreateFirRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        
        public JToken Checks { get; set; }
        
        /// <summary>
        /// Required fails on null, empty or whitespace-only text.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
