/*
 * Bundles a work permit category's name, its sites as one string, and a JSON configuration.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogWorkPermitCategoryDTO
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        public JToken Config { get; set; }
    }
}
