/*
 * Defines the request body for a workflow transition: from and to state names, trigger and
 * reject-trigger names with display labels, the transition type, comment, geo-fence and attachment
 * switches, the next screen, and lists of actor rules and notifications plus an approval policy.
 * The three nested request types match ActorRuleDto, ApprovalPolicyDto and
 * WorkflowTransitionNotificationDto field for field, except that actor rules carry no Id and the
 * approval policy carries state names without state ids or state type ids. They add validation
 * attributes and defaults to those shapes.
 */
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class WorkflowTransitionRequestDto
  {
    #region fullconstructor
    public WorkflowTransitionRequestDto()
    {
    }
    #endregion

    #region attributes
    /// <summary>
    /// No Required here, so FromStateName may be null; MaxLength treats a null string as valid.
    /// </summary>
    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string FromStateName { get; set; }

    [Required(ErrorMessage = "Field is required"), MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string ToStateName { get; set; }

    [Required(ErrorMessage = "Field is required"), MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string TriggerName { get; set; }

    [Required(ErrorMessage = "Field is required"), MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string TriggerDisplayName { get; set; }

    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string RejectTriggerName { get; set; }

    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string RejectTriggerDisplayName { get; set; }

    /// <summary>
    /// The Atomic default means a body without TransitionType still passes Required and yields
    /// Atomic.
    /// </summary>
    [Required(ErrorMessage = "Field is required")]
    public TransitionType TransitionType { get; set; } = TransitionType.Atomic;

    public bool RequiresComment { get; set; }
    public bool EnforceGeoFence { get; set; }
    public bool RequireCommentAttachments { get; set; }

    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string NextScreenName { get; set; }

    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string NextScreenRoute { get; set; }

    /// <summary>
    /// ActorRules and Notifications start empty, while ApprovalPolicy has no initializer and stays
    /// null when not sent.
    /// </summary>
    public List<ActorRuleRequestDto> ActorRules { get; set; } = new List<ActorRuleRequestDto>();

    public ApprovalPolicyRequestDto ApprovalPolicy { get; set; }

    public List<WorkflowNotificationRequestDto> Notifications { get; set; } = new List<WorkflowNotificationRequestDto>();
    #endregion
  }

  public class ActorRuleRequestDto
  {
    [Required(ErrorMessage = "Field is required")]
    public ActorType ActorType { get; set; }

    public int? RoleId { get; set; }
    public int? UserId { get; set; }

    // ✅ Dynamic actor key
    [MaxLength(64, ErrorMessage = "Field cannot exceed 64 characters")]
    public string DynamicActorKey { get; set; }

    // ✅ Static actor key
    [MaxLength(64, ErrorMessage = "Field cannot exceed 64 characters")]
    public string StaticActorKey { get; set; }

    /// <summary>
    /// Defaults to stage 1 when the body leaves it out.
    /// </summary>
    public int StageOrder { get; set; } = 1;
  }

  public class ApprovalPolicyRequestDto
  {
    /// <summary>
    /// Required on these enums always passes, since a missing value falls back to Parallel and All.
    /// </summary>
    [Required(ErrorMessage = "Field is required")]
    public ApprovalMode ApprovalMode { get; set; } = ApprovalMode.Parallel;

    [Required(ErrorMessage = "Field is required")]
    public CompletionRule CompletionRule { get; set; } = CompletionRule.All;

    public int? CompletionThreshold { get; set; }

    /// <summary>
    /// RequiredApprovals defaults to 1; an explicit 0 or negative value fails the Range check.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "RequiredApprovals must be at least 1")]
    public int RequiredApprovals { get; set; } = 1;

    /// <summary>
    /// Self-approval and distinct approvers are both on unless the request turns them off.
    /// </summary>
    public bool AllowSelfApproval { get; set; } = true;
    public bool RequireDistinctApprovers { get; set; } = true;

    // ✅ Intermediate state
    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string IntermediateStateName { get; set; }

    // ✅ Rejection target state
    [MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string RejectedStateName { get; set; }

    /// <summary>
    /// RejectionStrategy has no initializer, so an omitted value becomes the enum's zero value.
    /// </summary>
    public RejectionStrategy RejectionStrategy { get; set; }
    public int? RejectionThreshold { get; set; }
    public bool RequireRejectionFlow { get; set; } = true;
    public bool RequireAllActorsToAct { get; set; }
  }

  public class WorkflowNotificationRequestDto
  {
    [Required(ErrorMessage = "Field is required")]
    public NotificationTargetType TargetType { get; set; } = NotificationTargetType.Role;

    public int? NotifyRoleId { get; set; }
    public int? NotifyUserId { get; set; }

    // ✅ Dynamic actor key
    [MaxLength(64, ErrorMessage = "Field cannot exceed 64 characters")]
    public string DynamicActorKey { get; set; }

    // ✅ Static actor key
    [MaxLength(64, ErrorMessage = "Field cannot exceed 64 characters")]
    public string StaticActorKey { get; set; }

    [Required(ErrorMessage = "Field is required"), MaxLength(500, ErrorMessage = "Field cannot exceed 500 characters")]
    public string NotificationChannel { get; set; }

    /// <summary>
    /// TemplateId has no default, so a body that omits it holds 0 and fails this Range check.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "TemplateId must be a positive integer")]
    public int TemplateId { get; set; }

    /// <summary>
    /// A null Scope passes; a number that is not a defined NotificationScope value fails.
    /// </summary>
    [EnumDataType(typeof(NotificationScope), ErrorMessage = "Scope is not a valid value")]
    public NotificationScope? Scope { get; set; }
    public RecipientScopePolicyDto RecipientScopePolicy { get; set; }
  }
}
