using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance
{
    /// <summary>
    /// DTO for creating a new Breakdown/Maintenance record.
    /// </summary>
    public class CreateBreakdownMaintenanceRequestDto
    {
        /// <summary>
        /// Gets or sets the site identifier.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the category identifier.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the Breakdown/Maintenance checks as JSON.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Optional due date. It has no Required attribute, so omitting it passes validation and
        /// leaves the value null. This is the only optional scalar besides Checks on this request.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets the start trigger that initiated this record.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
