/*
 * Wraps a WorkPermitV2FilterParamDto as the Filters of a bulk export trigger request.
 */
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;

namespace IncidentReporter.DAL.Models
{
    public class TriggerWorkPermitV2BulkExportRequestDto
    {
        public WorkPermitV2FilterParamDto Filters { get; set; }
    }
}
