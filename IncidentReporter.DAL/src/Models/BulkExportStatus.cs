/*
 * Export states start at Processing (1), so zero matches no named state.
 */
namespace IncidentReporter.DAL.Models
{
    public enum BulkExportStatus
    {
        Processing = 1,
        Processed = 2,
        Failed = 3
    }
}
