/*
 * Plain data holders for consequence management: an audit entry's checks as a JSON token, and the
 * organisation, site and type short codes.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogConsequenceManagementDbo
    {
        public JToken Checks { get; set; }
    }

    public class ConsequenceManagementShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string ConsequenceManagementTypeShortCode { get; set; }
    }
}
