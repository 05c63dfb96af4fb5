/*
 * Request body to create a contractor lifecycle record, with free-form JSON checks and a start
 * trigger.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ContractorLifecycle
{
    public class CreateContractorLifecycleRequestDto
    {
        [Required(ErrorMessage = "SiteId is required")]
        public int SiteId { get; set; }
        [Required(ErrorMessage = "CategoryId is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        /// <summary>
        /// Required rejects null, empty or whitespace-only text for this string.
        /// </summary>
        [Required(ErrorMessage = "StartTrigger is required")]
        public string StartTrigger { get; set; }
    }
}
