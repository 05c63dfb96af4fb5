/*
 * Groups the organisation, module, category, state and user values with one timestamp, so the
 * whole set travels together as a single object.
 */
using System;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class ActionTrackerBulkContext
    {
        public int OrgId { get; set; }
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public string StateName { get; set; }
        public int? StateTypeId { get; set; }
        public DateTime Now { get; set; }
        public int UserId { get; set; }
    }
}
