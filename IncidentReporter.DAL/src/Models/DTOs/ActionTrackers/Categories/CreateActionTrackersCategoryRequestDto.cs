/*
 * Input for a new category. The name is required and limited to 500 characters, while the site id
 * list carries no validation attribute.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Categories
{
    public class CreateActionTrackersCategoryRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(500, ErrorMessage = "Invalid length of field")]
        public string Name { get; set; }

        public List<int> SiteIds { get; set; }
    }
}
