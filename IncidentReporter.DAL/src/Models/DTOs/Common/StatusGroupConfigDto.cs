using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Common
{
    /// <summary>
    /// DTO representing a status group configuration (name + inline status type IDs).
    /// </summary>
    public class StatusGroupConfigDto
    {
        /// <summary>
        /// Gets or sets the display name of the status group (e.g., "Open", "DueItems", "Closed").
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Gets or sets the status type IDs that belong to this group.
        /// </summary>
        public List<int> StatusTypeIds { get; set; }
    }
}
