/*
 * Groups three short code strings, for organisation, site and PMC type.
 */
namespace IncidentReporter.DAL.Models
{
    public class PmcV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string PmcTypeShortCode { get; set; }
    }
}
