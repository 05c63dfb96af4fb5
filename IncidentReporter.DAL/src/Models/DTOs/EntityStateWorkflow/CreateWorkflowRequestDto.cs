/*
 * Defines the request shapes for creating a workflow. It holds discriminator pairs plus state and
 * transition lists, an entity variant that adds the creating user, and dimension dictionaries with
 * one value or a list of values per key. It also holds the reserved actor key constants.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// Reserved actor keys ("Creator" = entity creator).
    /// </summary>
    public static class WorkflowStaticActorKeysDto
    {
        public const string Creator = "Creator";

        /// <summary>
        /// Built from Creator alone, so it holds exactly one key; a new reserved key must be added
        /// here too.
        /// </summary>
        public static readonly IReadOnlyList<string> Reserved = new[] { Creator };
    }

    public class CreateWorkflowRequestDto
    {
        public Dictionary<string, string> Discriminators { get; set; }

        /// <summary>
        /// Initialised empty, so a request that omits these lists still yields empty lists rather
        /// than null.
        /// </summary>
        public List<WorkflowStateRequestDto> States { get; set; } = new List<WorkflowStateRequestDto>();

        public List<WorkflowTransitionRequestDto> Transitions { get; set; } = new List<WorkflowTransitionRequestDto>();
    }

    public class CreateEntityWorkflowRequestDto : CreateWorkflowRequestDto
    {
        public int CreatedBy { get; set; }
    }

    public class EntityWorkflowDimensionsDictionaryDto
    {
        public Dictionary<string, string> Dimensions { get; set; }
    }

    public class EntityWorkflowMultiDimensionsDictionaryDto
    {
        public Dictionary<string, List<string>> Dimensions { get; set; }
    }
}
