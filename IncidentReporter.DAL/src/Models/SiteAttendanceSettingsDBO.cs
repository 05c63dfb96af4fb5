namespace IncidentReporter.DAL.Models
{
    /// <summary>A site's attendance settings (site_attendance_settings) as the PWA sign-in reads them.</summary>
    public class SiteAttendanceSettingsDBO
    {
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public bool IsGeofenceValidationDisabled { get; set; }
    }
}
