namespace IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance
{
    /// <summary>
    /// DTO for Breakdown/Maintenance detail, search, and bulk response.
    /// Inherits common fields from BaseBreakdownMaintenanceResponseDto.
    /// </summary>
    public class BreakdownMaintenanceResponseDto : BaseBreakdownMaintenanceResponseDto
    {
        /// <summary>
        /// Contains Breakdown/Maintenance initiation form and field values as JSON.
        /// </summary>
        public dynamic Checks { get; set; }

        /// <summary>
        /// Contains available actions and section move permissions.
        /// </summary>
        public dynamic ActionChecks { get; set; }

        /// <summary>
        /// Contains visible columns and status configuration for list pages.
        /// </summary>
        public dynamic ListPageChecks { get; set; }
    }
}
