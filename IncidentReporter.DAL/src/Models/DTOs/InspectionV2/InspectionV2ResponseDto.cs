using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.InspectionV2
{
    /// <summary>
    /// DTO for InspectionV2 detail, search, and bulk response.
    /// Inherits common fields from BaseInspectionV2ResponseDto.
    /// </summary>
    public class InspectionV2ResponseDto : BaseInspectionV2ResponseDto
    {
        /// <summary>
        /// Contains inspection initiation form and field values as JSON.
        /// </summary>
        public dynamic Checks { get; set; }

        /// <summary>
        /// Contains available actions and section move permissions.
        /// </summary>
        public dynamic ActionChecks { get; set; }

        /// <summary>
        /// Action trackers linked to this inspection.
        /// </summary>
        public List<ActionTrackerLinkedDbo> LinkedActionTrackers { get; set; }

        /// <summary>
        /// Contains visible columns and status configuration for list pages.
        /// </summary>
        public dynamic ListPageChecks { get; set; }
    }
}
