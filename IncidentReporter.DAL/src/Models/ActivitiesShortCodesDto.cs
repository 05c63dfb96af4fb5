/*
 * Groups three short code strings, for organisation, site and activities type.
 */
namespace IncidentReporter.DAL.Models
{
    public class ActivitiesShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string ActivitiesTypeShortCode { get; set; }
    }
}
