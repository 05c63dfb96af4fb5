/*
 * Pairs a site id and a category id with a Checks JSON token.
 */
namespace IncidentReporter.DAL.Models
{
    using Newtonsoft.Json.Linq;

    public class AuditLogEnvironmentManagementV2Dbo
    {
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public JToken Checks { get; set; } 
    }
}
