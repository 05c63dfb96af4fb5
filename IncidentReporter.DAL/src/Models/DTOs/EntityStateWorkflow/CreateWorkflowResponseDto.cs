/*
 * Response shapes for workflow creation: counts of created states and transitions for an
 * organisation and module, wrapped with a message and error lists, plus a generic wrapper for any
 * payload type.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    public class CreateWorkflowResponseDto
    {
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public int TotalStates { get; set; }
        public int TotalTransitions { get; set; }
    }

    public class EntityWorkflowCreateResponseDto
    {
        public CreateWorkflowResponseDto Result { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Each key maps to a list, so one key can carry several error messages.
        /// </summary>
        public Dictionary<string, List<string>> Errors { get; set; }
    }

    public class EntityWorkflowResponseDto<T>
    {
        public T Data { get; set; }

        public string Message { get; set; }

        public Dictionary<string, List<string>> Errors { get; set; }
    }
}
