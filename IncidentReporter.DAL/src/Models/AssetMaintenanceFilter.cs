using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Query filter of GET Organisations/{orgId}/AssetMaintenance: the sites whose assets' schedules are listed
    /// (the user's accessible sites when left empty) and the date the schedule is laid out from.
    /// </summary>
    public class AssetMaintenanceFilter
    {
        public List<int> SiteId { get; set; }
        public DateTime? StartDate { get; set; }
    }
}
