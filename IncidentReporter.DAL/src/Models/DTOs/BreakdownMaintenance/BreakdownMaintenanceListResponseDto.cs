using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance
{
    /// <summary>
    /// DTO for Breakdown/Maintenance list response.
    /// </summary>
    public class BreakdownMaintenanceListResponseDto
    {
        /// <summary>
        /// Gets or sets the list of breakdown/maintenance records.
        /// </summary>
        public List<BreakdownMaintenanceResponseDto> BreakdownMaintenanceList { get; set; }

        /// <summary>
        /// Gets or sets the total number of breakdown/maintenance records.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}
