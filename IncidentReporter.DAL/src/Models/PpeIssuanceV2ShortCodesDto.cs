/*
 * Groups three short code strings, for organisation, site and PPE issuance V2 type.
 */
namespace IncidentReporter.DAL.Models
{
    public class PpeIssuanceV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string PpeIssuanceV2TypeShortCode { get; set; }
    }
}
