/*
 * Holds an incident category's name, its JSON configuration as a JObject, and its sites as one
 * string, for audit logging.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogIncidentCategoryDTO
    {
        public string IncidentTypeName { get; set; }
        public JObject Config { get; set; }
        public string Sites { get; set; }
    }
}
