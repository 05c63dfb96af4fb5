/*
 * Single-member holder for a Checks JSON token on assets V2.
 */
namespace IncidentReporter.DAL.Models
{
    using Newtonsoft.Json.Linq;

    public class AuditLogAssetsV2Dbo
    {
        public JToken Checks { get; set; } 
    }
}
