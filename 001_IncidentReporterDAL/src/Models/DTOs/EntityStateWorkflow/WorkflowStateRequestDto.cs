using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    public class WorkflowStateRequestDto
    {
    }
}
