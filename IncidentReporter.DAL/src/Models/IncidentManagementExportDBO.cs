/*
 * Collects an incident's details and comment history for export, with a map from user id to name
 * for showing users by name.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentManagementExportDBO
    {
        public IncidentManagementIncidentResponseDTO IncidentDetails { get; set; }
        public List<IncidentManagementIncidentHistoryDBO> IncidentHistoryDetails { get; set; }
        public Dictionary<int, string> UserIdNameMap { get; set; }
    }
}
