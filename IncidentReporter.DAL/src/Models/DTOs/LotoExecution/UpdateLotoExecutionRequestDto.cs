/*
 * Request body to change a LotoExecution record: site, category, free-form JSON checks, an
 * optional trigger and comments, and an actor context mapping string keys to id lists.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.LotoExecution
{
    public class UpdateLotoExecutionRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        /// <summary>
        /// Carries no Required attribute, unlike StartTrigger on create, so null passes.
        /// </summary>
        public string Trigger { get; set; }
        public string Comments { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
