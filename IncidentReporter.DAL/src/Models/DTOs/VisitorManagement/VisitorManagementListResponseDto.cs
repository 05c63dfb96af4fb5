using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.VisitorManagement
{
    /// <summary>
    /// DTO for Visitor Management list response.
    /// </summary>
    public class VisitorManagementListResponseDto
    {
        /// <summary>
        /// Gets or sets the list of visitor management records.
        /// </summary>
        public List<VisitorManagementResponseDto> VisitorManagementList { get; set; }

        /// <summary>
        /// Gets or sets the total number of visitor management records.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}
