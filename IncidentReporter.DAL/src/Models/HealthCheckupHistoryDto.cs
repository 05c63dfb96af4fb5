using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // Dapper flat mapping target for history records
    public class PeriodicHealthCheckupHistoryDto
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public HealthCheckupEntityType EntityType { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CommentedBy { get; set; }
        public RecordStatus Status { get; set; }

        public string CommentedByName { get; set; }
        public string? CreatedByPicture { get; set; }
    }

    // Filter config for pagination
    public class HealthCheckupHistoryFilterDto
    {
        /// <summary>
        /// The defaults give the first page of 10 entries when the caller sends no paging values.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageLimit { get; set; } = 10;
    }

    // Result payload combining pagination count and the histories list
    public class HealthCheckupHistoryResultDto
    {
        /// <summary>
        /// RecordCount is the total across all pages, not the length of HistoryList.
        /// </summary>
        public int RecordCount { get; set; }
        public List<PeriodicHealthCheckupHistoryDto>? HistoryList { get; set; }
    }
}
