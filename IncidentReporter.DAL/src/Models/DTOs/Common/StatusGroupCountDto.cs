using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Common
{
    /// <summary>
    /// DTO representing the count result for a single status group.
    /// </summary>
    public class StatusGroupCountDto
    {
        /// <summary>
        /// Gets or sets the display name of the status group.
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Gets or sets the status type IDs that belong to this group.
        /// </summary>
        public List<int> StatusTypeIds { get; set; }

        /// <summary>
        /// Gets or sets the count of records matching this group's criteria.
        /// </summary>
        public int Count { get; set; }
    }
}
