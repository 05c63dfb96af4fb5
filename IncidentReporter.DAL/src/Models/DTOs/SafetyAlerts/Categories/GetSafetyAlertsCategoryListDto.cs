/*
 * One page of categories plus a total record count that is set separately from the list length.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts.Categories
{
    public class GetSafetyAlertsCategoryListDto
    {
        public List<BaseSafetyAlertsCategoryResponseDto> SafetyAlertCategory { get; set; }
        public int RecordCount { get; set; }
    }
}
