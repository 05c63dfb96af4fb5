/*
 * Plain data holders for ReportsV2: an audit entry's checks as a JSON token, and the organisation,
 * site and type short codes.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogReportsV2Dbo
    {
        public JToken Checks { get; set; }
    }

    public class ReportsV2ShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string ReportsV2TypeShortCode { get; set; }
    }
}
