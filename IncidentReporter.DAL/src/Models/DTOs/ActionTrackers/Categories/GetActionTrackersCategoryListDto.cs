/*
 * Wraps a list of category responses with a record count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Categories
{
    public class GetActionTrackersCategoryListDto
    {
        public List<BaseActionTrackersCategoryResponseDto> ActionTrackerCategory { get; set; }
        public int RecordCount { get; set; }
    }
}
