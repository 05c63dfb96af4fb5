namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The fields of a site (incident location) that its audit log compares before and after an
    /// update (IncidentsBLL.SetSiteAuditLogData); coordinates as text rounded to 9 places.
    /// </summary>
    public class SiteAuditLogDBO
    {
        public string Address { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string LocationName { get; set; }
        public string SiteShortCode { get; set; }
    }
}
