/*
 * Describes one notification sent on a workflow transition: its target, a role by default or else
 * a user or actor key, plus the channel, template id, optional scope and a recipient scope policy.
 */
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class WorkflowTransitionNotificationDto
  {
    public NotificationTargetType TargetType { get; set; } = NotificationTargetType.Role;
    public int? NotifyRoleId { get; set; }
    public int? NotifyUserId { get; set; }

    // ✅ Dynamic actor key
    public string DynamicActorKey { get; set; }

    // ✅ Static actor key
    public string StaticActorKey { get; set; }

    public string NotificationChannel { get; set; }
    public int TemplateId { get; set; }
    public NotificationScope? Scope { get; set; }
    public RecipientScopePolicyDto RecipientScopePolicy { get; set; }
  }
}
