namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The {reportType} of Reports/Organisation/{orgId}/ReportType/{reportType}: one division's ticket
    /// statistics, several divisions keyed by division id, or several divisions keyed by category name.
    /// </summary>
    public enum IncidentStatReportType
    {
        DIVISION = 1,
        MULTIPLE_DIVISION = 2,
        MULTIPLE_DIVISION_V2 = 3
    }
}
