/*
 * Wraps a PeriodicHealthCheckupFilterDto as the Filters of a bulk export trigger request.
 */
using IncidentReporter.DAL.Models.DTOs;

namespace IncidentReporter.DAL.Models
{
    public class TriggerPmcBulkExportRequestDto
    {
        public PeriodicHealthCheckupFilterDto Filters { get; set; }
    }
}
