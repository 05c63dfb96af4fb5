/*
 * Records an investigation update for the audit log: its status, its assignee, and the changed
 * sections kept as raw JSON tokens.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogInvestigationUpdateDTO
    {
        public string InvestigationStatus { get; set; }
        public string AssignedTo { get; set; }

        public List<JToken> Sections { get; set; }
    }
}
