/*
 * Plain data holders for last minute risk assessments: an audit entry's checks as a JSON token,
 * options for building a UID, and the organisation, site and type short codes.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogLastMinuteRiskAssessmentDbo
    {
        public JToken Checks { get; set; }
    }

    /// <summary>
    /// Both lists and Separator start null, since no defaults are set here, so code reading these
    /// options has to cope with any of them missing.
    /// </summary>
    public class LMRAUIDFormatOptions
    {
        public System.Collections.Generic.List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public System.Collections.Generic.List<string> OptionalAttributes { get; set; }
    }

    public class LastMinuteRiskAssessmentShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string LastMinuteRiskAssessmentTypeShortCode { get; set; }
    }
}
