/*
 * Input for updating a preventive maintenance record; every value is nullable or a reference type,
 * so each can be omitted and stay null, alongside a trigger, comments and an actor context map.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance
{
    public class UpdatePreventiveMaintenanceRequestDto
    {
        public int? SiteId { get; set; }
        public int? CategoryId { get; set; }
        public JToken Checks { get; set; }
        public DateTime? DueDate { get; set; }
        public string Trigger { get; set; }
        public string Comments { get; set; }
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
