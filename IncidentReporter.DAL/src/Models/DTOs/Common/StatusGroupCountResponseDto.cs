using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Common
{
    /// <summary>
    /// DTO representing the response of status group count computation.
    /// </summary>
    public class StatusGroupCountResponseDto
    {
        /// <summary>
        /// Gets or sets the total count across all groups.
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// Gets or sets the list of status group counts.
        /// </summary>
        public List<StatusGroupCountDto> Groups { get; set; }
    }
}
