using System.Collections.Generic;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    public class EntityStateAvailableTransitionsDto
    {
        public int TransitionId { get; set; }

        public string Trigger { get; set; }

        public string TriggerDisplayName { get; set; }

        public string ToState { get; set; }

        public string ToStateDisplayName { get; set; }

        public bool RequiresComment { get; set; }

        public bool EnforceGeoFence { get; set; }

        public bool RequireCommentAttachments { get; set; }

        public string UiScreen { get; set; }

        /// <summary>
        /// Approval status of the transition; null when not available.
        /// </summary>
        public TransitionApprovalStatusDto ApprovalStatus { get; set; }

        /// <summary>
        /// Atomic unless set, so a transition with no type behaves as a single-step move.
        /// </summary>
        public TransitionType TransitionType { get; set; } = TransitionType.Atomic;
    }

    /// <summary>
    /// Current approval pass of an in-progress transition.
    /// </summary>
    public class TransitionApprovalStatusDto
    {
        /// <summary>
        /// Composite transitions need several approvals before the state changes.
        /// </summary>
        public bool IsComposite { get; set; }

        public bool IsInProgress { get; set; }

        /// <summary>
        /// ApprovalsReceived counts towards ApprovalsRequired; for example 2 of 3 means one more
        /// approval is needed.
        /// </summary>
        public int ApprovalsReceived { get; set; }

        public int ApprovalsRequired { get; set; }

        /// <summary>
        /// With UserIsEligible, decides whether the current user still gets the action button.
        /// </summary>
        public bool CurrentUserHasActed { get; set; }

        public bool UserIsEligible { get; set; }

        /// <summary>
        /// Null when no staged approval is in progress.
        /// </summary>
        public int? CurrentStageOrder { get; set; }
    }

    public class EntityStateTransitionRequestDto : EntityWorkflowMultiDimensionsDictionaryDto
    {
        /// <summary>
        /// CurrentState is checked against FromState to find the transition for Trigger.
        /// </summary>
        public StatefulEntityDto Entity { get; set; }

        public UserContextDto User { get; set; }

        public string Trigger { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Pre-resolved actors, one key (rule row name) → one or more ids.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }

        /// <summary>
        /// Already-resolved actors by key.
        /// </summary>
        public Dictionary<string, List<int>> StaticActors { get; set; }

        /// <summary>
        /// The actor's actions so far as next hop filtering evidence.
        /// </summary>
        public List<ActorActionEntryDto> ActionsTaken { get; set; }

        /// <summary>
        /// Client-supplied notification context for the transition notifications.
        /// </summary>
        public NotificationContextDto NotificationContext { get; set; }
    }

    public class StatefulEntityDto
    {
        public int EntityId { get; set; }

        public int ModuleId { get; set; }

        public string CurrentState { get; set; }
    }

    public class UserContextDto
    {
        public int UserId { get; set; }

        public List<int> Roles { get; set; }
    }

    public class InitializeWorkflowStateRequestDto : EntityWorkflowMultiDimensionsDictionaryDto
    {
        public UserContextDto User { get; set; }

        public string StartTriggerName { get; set; }
    }
}
