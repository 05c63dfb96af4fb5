/*
 * Groups three short code strings, for organisation, site and non-conformance report type.
 */
namespace IncidentReporter.DAL.Models
{
    public class NonConformanceReportShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string NonConformanceReportTypeShortCode { get; set; }
    }
}
