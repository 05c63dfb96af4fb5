/*
 * Wraps a PermitToWorkFilterParam as the Filters of a bulk export trigger request.
 */
namespace IncidentReporter.DAL.Models
{
    public class TriggerBulkExportRequestDto
    {
        public PermitToWorkFilterParam Filters { get; set; }
    }
}
