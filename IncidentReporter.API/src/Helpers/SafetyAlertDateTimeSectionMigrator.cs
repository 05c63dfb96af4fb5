/*
 * Holds plain data types: the legacy values an alert had (reporter, UTC alert and due times,
 * assignee), the check Ids of a section's date-time fields, and a migration result that carries
 * the configuration JSON, the section definition and whether anything changed.
 */
namespace IncidentReporter.API.Helpers
{
    public sealed class SafetyAlertLegacyFieldSources
    {
        public int? ReportedBy { get; set; }

        public System.DateTime? AlertTimestampUtc { get; set; }

        public System.DateTime? DueDateUtc { get; set; }

        public int? AssignedToUserId { get; set; }
    }

    public sealed class SafetyAlertDateTimeSectionDefinition
    {
        public int SectionId { get; set; }

        public string AlertTimestampCheckId { get; set; }

        public string DueDateCheckId { get; set; }

        public string AssignedToCheckId { get; set; }

        public string ReportedByCheckId { get; set; }

        /// <summary>
        /// Joins the section Id and the suffix with an underscore, e.g. (12, 3) gives "12_3".
        /// </summary>
        public static string BuildCheckId(int sectionId, int suffix)
        {
            return string.Format("{0}_{1}", sectionId, suffix);
        }
    }

    public sealed class SafetyAlertConfigurationMigrationResult
    {
        public string ConfigurationJson { get; set; }

        public SafetyAlertDateTimeSectionDefinition Definition { get; set; }

        public bool WasModified { get; set; }
    }
}
