/*
 * Holds an investigation category's name, its sites as one string and its configuration for audit
 * logging.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogInvestigationCategoryDTO
    {
        public string InvestigationTypeName { get; set; }
        public string Sites { get; set; }
        /// <summary>
        /// A JToken rather than a JObject, so the configuration may be any JSON value, including an
        /// array.
        /// </summary>
        public JToken Configuration { get; set; }
    }
}
