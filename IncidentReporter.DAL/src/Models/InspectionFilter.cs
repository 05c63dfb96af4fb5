/*
 * Holds a filter of asset type, process and site id lists used to narrow inspection types, and a
 * small id-and-name pair for a dropdown of those types.
 */
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class InspectionTypeFilterParams
    {
        public List<int> AssetTypeIds { get; set; }
        public List<int> ProcessIds { get; set; }
        public List<int> SiteIds { get; set; }
    }

    public class InspectionTypeDropDownDto
    {
        /// <summary>
        /// Pairs one inspection id with its display name.
        /// </summary>
        public int InspectionId { get; set; }
        public string InspectionTypeName { get; set; }
    }
}
