/*
 * Describes how a transition is approved: approval mode and completion rule with an optional
 * threshold, the required approval count, self-approval and distinct-approver switches, an
 * intermediate state and a rejection target each given by id, name and state type, and the
 * rejection strategy, threshold and flags.
 */
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class ApprovalPolicyDto
  {
    public ApprovalMode ApprovalMode { get; set; }
    public CompletionRule CompletionRule { get; set; }
    public int? CompletionThreshold { get; set; }
    public int RequiredApprovals { get; set; }

    public bool AllowSelfApproval { get; set; }

    public bool RequireDistinctApprovers { get; set; }

    // ✅ Intermediate state
    public int? IntermediateStateId { get; set; }
    public string IntermediateStateName { get; set; }

    // ✅ State type of the intermediate state
    public int? IntermediateStateTypeId { get; set; }

    // ✅ Rejection target state
    public int? RejectedStateId { get; set; }
    public string RejectedStateName { get; set; }

    public int? RejectedStateTypeId { get; set; }

    public RejectionStrategy RejectionStrategy { get; set; }
    public int? RejectionThreshold { get; set; }
    public bool RequireRejectionFlow { get; set; }

    public bool RequireAllActorsToAct { get; set; }
  }
}
