using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.InspectionV2
{
    /// <summary>
    /// DTO for creating scheduled inspections V2.
    /// </summary>
    public class CreateScheduledInspectionV2RequestDto
    {
        /// <summary>
        /// Start trigger event name.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

        /// <summary>
        /// Actor context for role-based hierarchy config resolution.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
