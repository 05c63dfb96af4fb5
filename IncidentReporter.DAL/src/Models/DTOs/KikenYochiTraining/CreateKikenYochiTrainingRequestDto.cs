/*
 * Request body to create a KikenYochiTraining record, with free-form JSON checks and a start
 * trigger.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.KikenYochiTraining
{
    public class CreateKikenYochiTrainingRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        /// <summary>
        /// Required rejects null, empty or whitespace-only text here.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
