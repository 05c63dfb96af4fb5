/*
 * Request body for creating a NonConformanceReport record, checked by DataAnnotations validation
 * through its Required attributes.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.NonConformanceReport
{
    public class CreateNonConformanceReportRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int SiteId { get; set; }
        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }
        public JToken Checks { get; set; }
        /// <summary>
        /// On a string, Required by default rejects null, empty and whitespace-only values.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }
    }
}
