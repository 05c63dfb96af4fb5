/*
 * Carries a notification request. It states what to send (template, entity and event type), whom
 * to notify (role, user, dynamic actor, target type, scope policy and extra recipients given by
 * name and address) and the context of the event. EntityContext and its Parameters start non-null,
 * while RecipientScopePolicy, NotificationContext, ActorContext, Metadata and NonTelmevoRecipients
 * start null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator
{
    public class NotificationOrchestratorRequestDto
    {
        /// <summary>
        /// The ids here are nullable, so an unset TemplateId, ModuleId, NotifyRoleId or
        /// NotifyUserId is null rather than 0.
        /// </summary>
        public int? TemplateId { get; set; }

        public string EntityType { get; set; }

        public string EventType { get; set; }

        public int? ModuleId { get; set; }

        public int? NotifyRoleId { get; set; }

        public int? NotifyUserId { get; set; }

        public string NotifyDynamicActor { get; set; }

        public NotificationTargetType? TargetType { get; set; }

        public EntityContextDto EntityContext { get; set; } = new EntityContextDto();

        public RecipientScopePolicyDto RecipientScopePolicy { get; set; }

        public NotificationContextDto NotificationContext { get; set; }

        public Dictionary<string, List<int>> ActorContext { get; set; }

        public Dictionary<string, string> Metadata { get; set; }

        public List<NonTelmevoRecipientDto> NonTelmevoRecipients { get; set; }
    }

    public class EntityContextDto
    {
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    public class RecipientScopePolicyDto
    {
        /// <summary>
        /// Mode is a non-nullable enum, so it reads as the enum's zero value when unset; Scopes
        /// starts empty.
        /// </summary>
        public RecipientScopeMode Mode { get; set; }

        public List<RecipientScopeType> Scopes { get; set; } = new List<RecipientScopeType>();
    }

    public class NotificationContextDto
    {
        public int OrganisationId { get; set; }

        public int ModuleId { get; set; }

        public string EntityType { get; set; }

        /// <summary>
        /// EntityId is nullable, while OrganisationId and ModuleId default to 0.
        /// </summary>
        public int? EntityId { get; set; }

        public List<NotificationContextScopeDto> Scopes { get; set; } = new List<NotificationContextScopeDto>();
    }

    public class NotificationContextScopeDto
    {
        public RecipientScopeType Type { get; set; }

        public List<int> Ids { get; set; } = new List<int>();
    }
}
