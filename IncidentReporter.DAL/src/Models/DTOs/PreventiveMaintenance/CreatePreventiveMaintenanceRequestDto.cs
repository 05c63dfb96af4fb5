/*
 * Input for creating a preventive maintenance record: site, category and start trigger are marked
 * required, while the raw JSON checks payload and the due date are optional.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance
{
    public class CreatePreventiveMaintenanceRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }

        public DateTime? DueDate { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
