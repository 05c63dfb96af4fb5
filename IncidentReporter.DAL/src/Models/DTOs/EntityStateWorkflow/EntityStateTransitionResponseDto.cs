using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    public class EntityStateTransitionResponseDto
    {
        /// <summary>
        /// When false, ErrorMessage gives the reason and NewState should not be applied.
        /// </summary>
        public bool IsSuccess { get; set; }

        public string NewState { get; set; }

        public int? NewStateTypeId { get; set; }

        public string NextUiScreen { get; set; }

        public List<WorkflowTransitionNotificationDto> Notifications { get; set; }

        public List<EntityStateAvailableTransitionsDto> AvailableActions { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// ResultType and Outcome tell an approval counted on a pass from a completed move; Outcome
        /// is null when there is none.
        /// </summary>
        public TransitionResultType ResultType { get; set; }

        public TransitionOutcome? Outcome { get; set; }

        /// <summary>
        /// Filled for composite transitions so the client can show how far the approval has got.
        /// </summary>
        public ApprovalProgressDto ApprovalProgress { get; set; }

        /// <summary>
        /// The actor action recorded by this transition, if any.
        /// </summary>
        public ActorActionEntryDto RecordedAction { get; set; }

        /// <summary>
        /// True when the resolved transition carries a geofence enforcement.
        /// </summary>
        public bool EnforceGeoFence { get; set; }

        /// <summary>
        /// False when the action was only recorded, for example a stage approval that did not
        /// finish the pass, so the entity keeps its state.
        /// </summary>
        public bool IsEntityStateChanged { get; set; }

        /// <summary>
        /// Notification context for the transition notifications; null when
        /// there is none.
        /// </summary>
        public NotificationContextDto NotificationContext { get; set; }
    }

    /// <summary>
    /// Review-approval progress for one composite transition,
    /// opened by the initial move onto its intermediate state.
    /// </summary>
    public class ApprovalProgressDto
    {
        public int TransitionId { get; set; }

        public string Trigger { get; set; }

        /// <summary>
        /// State the pass started from and the intermediate state the entity sits in while
        /// approvals are collected.
        /// </summary>
        public string OpenedFromState { get; set; }

        public string IntermediateState { get; set; }

        public int? IntermediateStateTypeId { get; set; }

        public int? OpenedByUserId { get; set; }

        /// <summary>
        /// Equal to ApprovalsRequired once the pass has finished; for example 3 of 3.
        /// </summary>
        public int ApprovalsReceived { get; set; }

        public int ApprovalsRequired { get; set; }

        /// <summary>
        /// Stage now awaiting action; stages advance in chain order.
        /// </summary>
        public int CurrentStageOrder { get; set; }

        /// <summary>
        /// Free text state of the pass, kept as a string.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// One row per approval action recorded by this pass.
        /// </summary>
        public List<ApprovalActionDto> Actions { get; set; } = new List<ApprovalActionDto>();
    }

    public class ApprovalActionDto
    {
        public int Id { get; set; }

        public int ActedByUserId { get; set; }

        /// <summary>ApprovedByActor / RejectedByActor.</summary>
        public string ActionType { get; set; }

        public int? MatchedRuleId { get; set; }

        /// <summary>
        /// Stage this action counted towards, in chain order.
        /// </summary>
        public int StageOrder { get; set; }

        public string Comments { get; set; }

        public bool IsFinalizingAction { get; set; }

        public DateTime ActedOn { get; set; }
    }

    public class EntityWorkflowDimensionsDto
    {
        public int? CategoryTypeId { get; set; }
    }

    public class EntityWorkflowMultiDimensionsDto
    {
        public List<int> CategoryTypeIds { get; set; }
    }

    public class EntityWorkflowStateResponseDto<T>
    {
        public EntityWorkflowStateResponseStatus Status { get; set; }

        public T Data { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Only the error path is expected to carry a stack trace.
        /// </summary>
        public string StackTrace { get; set; }

        public Dictionary<string, List<string>> Errors { get; set; }
    }

    public class GetAvailableEntityTransitionsRequestDto : EntityWorkflowMultiDimensionsDictionaryDto
    {
        public string CurrentEntityState { get; set; }
        public UserContextDto User { get; set; }

        /// <summary>
        /// Dynamic actors for resolvers (for example the Creator key or non-static actors).
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }

        /// <summary>
        /// Already-resolved actors by key (role → Manager, status → QA inspector etc). May supply an already assigned user 
        /// to a state, to signal it still shows as pending or that an action has already been taken (for the purposes of hiding/showing buttons).
        /// </summary>
        public Dictionary<string, List<int>> StaticActors { get; set; }

        /// <summary>
        /// Null when previewing transitions for an entity that does not exist yet.
        /// </summary>
        public int? EntityId { get; set; }

        /// <summary>
        /// The actor's actions so far as preview filtering evidence.
        /// </summary>
        public List<ActorActionEntryDto> ActionsTaken { get; set; }

    }
    public class GetAvailableTransitionsRequestDto 
    {
        public string CurrentEntityState { get; set; }

        /// <summary>
        /// Dynamic actors for resolvers (for example requester key or non-static actors).
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }

        /// <summary>
        /// Already-resolved actors by key (role → Manager, status → QA inspector etc). May supply an already assigned user 
        /// to a state, to signal it still shows as pending or that an action has already been taken (for the purposes of hiding/showing buttons).
        /// </summary>
        public Dictionary<string, List<int>> StaticActors { get; set; }

        /// <summary>
        /// Raw JSON evidence of actions already taken, used to filter the returned transitions.
        /// </summary>
        public JToken ActionTakenCheck { get; set; }

        public int? EntityId { get; set; }

    }

    public class GetAvailableEntityTransitionsResponseDto
    {
        public bool IsSuccess { get; set; }

        public List<EntityStateAvailableTransitionsDto> AvailableActions { get; set; }

        public string ErrorMessage { get; set; }
    }

    public class GetWorkflowResponseDto
    {
        /// <summary>
        /// Starts empty so a workflow with no dimensions serializes as an empty object.
        /// </summary>
        public Dictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>();
        public List<WorkflowStateDefinitionDto> States { get; set; }
        public List<WorkflowTransitionDefinitionDto> Transitions { get; set; }
    }

    public class GetWorkflowStateResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public int? TypeId { get; set; }
        public string StateName { get; set; }
        public string DisplayName { get; set; }
        public int StateOrder { get; set; }
        public string UiScreen { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public string StartTrigger { get; set; }
        public string StartTriggerDisplayName { get; set; }
        public bool EnforceGeoFence { get; set; }
    }

    public class GetStartableStatesResponseDto
    {
        public bool IsSuccess { get; set; }
        public List<GetWorkflowStateResponseDto> Data { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ValidateStartableStateResponseDto
    {
        /// <summary>
        /// StateTypeId is only meaningful when IsValid is true.
        /// </summary>
        public bool IsValid { get; set; }
        public int? StateTypeId { get; set; }
    }

    public class CreateWorkflowStateTypeRequestDto
    {
        public List<string> Names { get; set; }
    }

    public class CreateWorkflowStateTypeRouterRequestDto
    {
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public List<string> Names { get; set; }
    }

    public class CreateWorkflowStateTypeResponseDto
    {
        /// <summary>
        /// Maps each requested state type name to its new id.
        /// </summary>
        public Dictionary<string, int> Result { get; set; }

        public string Message { get; set; }

        public Dictionary<string, List<string>> Errors { get; set; }
    }

    public class WorkflowTransitionDefinitionDto
    {
        public int Id { get; set; }
        public string FromState { get; set; }
        public string ToState { get; set; }
        public string Trigger { get; set; }
        public string TriggerDisplayName { get; set; }
        /// <summary>
        /// RejectTrigger and its display name pair with Trigger, giving a composite transition its
        /// reject action.
        /// </summary>
        public string RejectTrigger { get; set; }
        public string RejectTriggerDisplayName { get; set; }
        public bool RequiresComment { get; set; }
        public bool EnforceGeoFence { get; set; }
        public bool RequireCommentAttachments { get; set; }
        public string NextScreenName { get; set; }
        public string NextScreenRoute { get; set; }
        /// <summary>
        /// Starts at 1 for new definitions.
        /// </summary>
        public int Version { get; set; } = 1;
        public TransitionType TransitionType { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public List<ActorRuleDto> ActorRules { get; set; } = new List<ActorRuleDto>();
        public List<WorkflowTransitionNotificationDto> Notifications { get; set; } = new List<WorkflowTransitionNotificationDto>();
        /// <summary>
        /// Sets how many approvals a composite transition needs; null for a single-step transition.
        /// </summary>
        public ApprovalPolicyDto ApprovalPolicy { get; set; }
    }
}
