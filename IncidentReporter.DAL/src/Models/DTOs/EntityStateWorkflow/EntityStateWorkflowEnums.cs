/*
 * Enumerates the options of an entity state workflow: who may act on or be notified about a
 * transition, whether it is atomic or composite, how approvals are ordered, completed and
 * rejected, and which result, outcome and response status an attempt reports. Four enums start at
 * 1 with no zero member, so their default value matches none of them, while the approval,
 * completion and rejection modes use 0 for None and the result, outcome and response enums use 0
 * for success or StateAdvanced.
 */
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    public enum ActorType
    {
        Role = 1,
        User = 2,
        DynamicActor = 3,
        StaticActor = 4
    }

    public enum TransitionType
    {
        Atomic = 1,
        Composite = 2
    }

    public enum ApprovalMode
    {
        None = 0,
        Parallel = 1,
        Sequential = 2
    }

    public enum CompletionRule
    {
        None = 0,
        All = 1,
        Threshold = 2
    }

    public enum RejectionStrategy
    {
        None = 0,
        ImmediateReject = 1,
        Threshold = 2
    }

    public enum NotificationScope
    {
        Intermediate = 1,
        Approval = 2,
        Rejection = 3
    }

    /// <summary>
    /// Same member names and numbers as ActorType, so the two map one to one by number.
    /// </summary>
    public enum NotificationTargetType
    {
        Role = 1,
        User = 2,
        DynamicActor = 3,
        StaticActor = 4
    }

    public enum TransitionResultType
    {
        Success = 0,
        Failed = 1,
        ValidationFailed = 2,
        Unauthorized = 3
    }

    public enum TransitionOutcome
    {
        StateAdvanced = 0,
        ApprovalRecorded = 1,
        AlreadyRecorded = 2,
        Rejected = 3,
        RejectedFinal = 4,
        ApprovalActionFormRequired = 5,
        AdvanceToIntermediateState = 6
    }

    public enum EntityWorkflowStateResponseStatus
    {
        Success = 0,
        Fail=1,
        Error=2
    }
}
