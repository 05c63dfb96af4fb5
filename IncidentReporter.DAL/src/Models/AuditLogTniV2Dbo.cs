/*
 * Holds a site id, a category id and a Checks JSON token.
 */
namespace IncidentReporter.DAL.Models
{
    using Newtonsoft.Json.Linq;

    public class AuditLogTniV2Dbo
    {
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public JToken Checks { get; set; } 
    }
}
