/*
 * Input for creating a safety alert category: Name is required and at most 500 characters long,
 * and SiteIds is optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts.Categories
{
    public class CreateSafetyAlertCategoryRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(500, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public List<int> SiteIds { get; set; }
    }
}
