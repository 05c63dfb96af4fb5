/*
 * Groups three short code strings, for organisation, site and category.
 */
namespace IncidentReporter.DAL.Models
{
    public class QualityManagementV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CategoryShortCode { get; set; }
    }
}
