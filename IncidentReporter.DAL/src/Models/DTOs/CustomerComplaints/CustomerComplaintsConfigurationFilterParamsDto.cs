/*
 * Filters complaint configurations by site; the list starts as null.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class CustomerComplaintsConfigurationFilterParamsDto
    {
        public List<int> SiteIds { get; set; }
    }
}
