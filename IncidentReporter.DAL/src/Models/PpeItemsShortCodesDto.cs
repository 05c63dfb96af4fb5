/*
 * Groups three short code strings, for organisation, site and PPE items type.
 */
namespace IncidentReporter.DAL.Models
{
    public class PpeItemsShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string PpeItemsTypeShortCode { get; set; }
    }
}
