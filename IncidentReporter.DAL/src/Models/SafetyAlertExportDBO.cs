/*
 * Wraps one alert's SafetyAlertDetailsDBO as the Details of an export entry.
 */
namespace IncidentReporter.DAL.Models
{
    public class SafetyAlertExportDBO
    {
        public SafetyAlertDetailsDBO Details { get; set; }
    }
}
