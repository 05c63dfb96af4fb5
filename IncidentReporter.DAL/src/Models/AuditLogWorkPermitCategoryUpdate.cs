/*
 * Carries a category name, its sites as one string, and a JSON token of sections instead of a
 * configuration.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogWorkPermitCategoryUpdate
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        public JToken Sections { get; set; }
    }
}
