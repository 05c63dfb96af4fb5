/*
 * Groups three short code strings, for organisation, site and safety committee meeting type.
 */
namespace IncidentReporter.DAL.Models
{
    public class SafetyCommitteeMeetingShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string SafetyCommitteeMeetingTypeShortCode { get; set; }
    }
}
