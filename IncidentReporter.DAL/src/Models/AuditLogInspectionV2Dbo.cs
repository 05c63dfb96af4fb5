/*
 * Pairs an inspection's checks, kept as a parsed JSON token, with its state as text.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogInspectionV2Dbo
    {
        public JToken Checks { get; set; }
        public string State { get; set; }
    }
}
