/*
 * Carries the short codes of an organisation, a site and an audit type together as three strings.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditShortCodesDTO
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string AuditTypeShortCode { get; set; }
    }
}
