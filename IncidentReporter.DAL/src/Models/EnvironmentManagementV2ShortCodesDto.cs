/*
 * Groups three short code strings, for organisation, site and category.
 */
namespace IncidentReporter.DAL.Models
{
    public class EnvironmentManagementV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CategoryShortCode { get; set; }
    }
}
