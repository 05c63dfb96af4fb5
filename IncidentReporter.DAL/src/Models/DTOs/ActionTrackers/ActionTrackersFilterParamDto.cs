/*
 * Filter and paging input for listing action trackers: site, assignee and category id lists, an
 * optional date range, and state names.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class ActionTrackersFilterParamDto
    {
        public List<int> SiteId { get; set; }
        /// <summary>
        /// The page fields are plain ints, so an omitted value reads as 0 rather than null.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<int> AssignedToIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string> ActionTrackerState { get; set; }
    }
}
