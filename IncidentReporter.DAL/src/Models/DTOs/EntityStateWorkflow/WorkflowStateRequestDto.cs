using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// A state a workflow request lists by name, beside the states its transitions name (the State Router
    /// keeps each once).
    /// </summary>
    public class WorkflowStateRequestDto
    {
        public string StateName { get; set; }
    }
}
