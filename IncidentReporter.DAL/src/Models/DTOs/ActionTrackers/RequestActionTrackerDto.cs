/*
 * Input for creating action trackers in one category across a list of sites. It carries shared
 * checks, a list of individual tracker requests, a required start trigger, and optional module,
 * entity, section and check references.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class RequestActionTrackerDto
    {
        [Required(ErrorMessage = "Field is required")]
        public List<int> SiteIds { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public int CategoryId { get; set; }

        public JToken Checks { get; set; }

        /// <summary>
        /// Each entry is a full CreateActionTrackersRequestDto, with its own site, category and
        /// reference fields beside the shared ones here.
        /// </summary>
        public List<CreateActionTrackersRequestDto> ActionTrackers { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public string StartTrigger { get; set; }

        public int? ModuleId { get; set; }
        public int? EntityId { get; set; }
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
    }
}
