/*
 * Wraps a list of safety alert rows with a count set separately from the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts
{
    public class GetSafetyAlertsListDto
    {
        public List<BaseSafetyAlertResponseDto> SafetyAlert { get; set; }

        public int RecordCount { get; set; }
    }
}
