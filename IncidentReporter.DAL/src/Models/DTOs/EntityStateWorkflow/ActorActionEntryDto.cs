using System;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// One actor-transition action row (trigger-time snapshot). A multi-stage
    /// transition produces many of these — one per stage action.
    /// </summary>
    public class ActorActionEntryDto
    {
        /// <summary>
        /// Null when the action is not tied to a transition, such as an initial-state record.
        /// </summary>
        public int? TransitionId { get; set; }

        public string Trigger { get; set; }

        public int UserId { get; set; }

        /// <summary>ApprovedByActor/RejectedByActor/Open/Reject/Approve.</summary>
        public string ActionType { get; set; }

        /// <summary>Reference to the resolved actor rule row.</summary>
        public int? MatchedRuleId { get; set; }

        public string DynamicActorKey { get; set; }

        /// <summary>Stage order at the time of this action (chain order).</summary>
        public int? StageOrder { get; set; }

        public DateTime ActedOn { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Marks the action that completed the transition, as opposed to an intermediate stage
        /// approval.
        /// </summary>
        public bool IsFinalizingAction { get; set; }

        /// <summary>
        /// Groups rows that belong to the same approval pass.
        /// </summary>
        public int? GroupKey { get; set; }
    }
}
