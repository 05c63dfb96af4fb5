/*
 * Groups three short code strings, for organisation, site and assets V2 type.
 */
namespace IncidentReporter.DAL.Models
{
    public class AssetsV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string AssetsV2TypeShortCode { get; set; }
    }
}
