/*
 * Groups preventive action tasks into a general list, a within-site list and an across-site list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PreventiveActionSections
    {
        public List<TaskDTO> PreventiveActions { get; set; }
        public List<TaskDTO> PreventiveActionsWithinSite { get; set; }
        public List<TaskDTO> PreventiveActionsAcrossSite { get; set; }
    }
}
