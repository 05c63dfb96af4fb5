/*
 * Wraps a JSON block of Fir checks, in any JSON shape, for an audit-log request.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Fir
{
    public class AuditLogFirRequestDto
    {
        public JToken Checks { get; set; }
    }
}
