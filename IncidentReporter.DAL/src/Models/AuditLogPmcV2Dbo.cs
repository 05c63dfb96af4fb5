/*
 * Holds a Checks JSON token and a due date that may be null.
 */
namespace IncidentReporter.DAL.Models
{
    using Newtonsoft.Json.Linq;
    using System;

    public class AuditLogPmcV2Dbo
    {
        public JToken Checks { get; set; } 
        public Nullable<DateTime> DueDate { get; set; }
    }
}
