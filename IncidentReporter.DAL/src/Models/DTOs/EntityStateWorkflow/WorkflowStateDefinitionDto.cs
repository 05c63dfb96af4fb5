using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// One state of a workflow definition as the State Router answers it: its id, name and state type.
    /// </summary>
    public class WorkflowStateDefinitionDto
    {
        public int Id { get; set; }
        public string StateName { get; set; }
        public int? TypeId { get; set; }
    }
}
