using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.Services
{
    /// <summary>
    /// Notification rules of an organisation's workflow and the recipients a notification request names, worked out in
    /// the API itself (VisitorManagementBll.ImmediateNotifyAsync): the rules are the notifications of the workflow's
    /// transitions (State Router definition) into a state; the recipients are the user, the role's users or the dynamic
    /// actor's users of the request's target.
    /// </summary>
    public class NotificationOrchestratorService
    {
        private readonly TaskManagementRepo _taskManagementRepo;

        public NotificationOrchestratorService(string connectionString)
        {
            _taskManagementRepo = new TaskManagementRepo(connectionString);
        }

        /// <summary>
        /// The notifications of the transitions of the module's workflow that enter the state with the id entityState;
        /// empty when the organisation has no such workflow or state.
        /// </summary>
        public async Task<List<WorkflowTransitionNotificationRuleDto>> GetWorkflowTransitionNotificationsAsync(int orgId, int moduleId, string entityType, string entityState)
        {
            string stateName = int.TryParse(entityState, out int stateId) && stateId > 0
                ? await _taskManagementRepo.GetEntityStateNameAsync(stateId).ConfigureAwait(false)
                : null;
            if (stateName == null) return new List<WorkflowTransitionNotificationRuleDto>();

            var workflow = await new EntityStateWorkflowHandler().GetWorkflowAsync(orgId, moduleId).ConfigureAwait(false);
            return (workflow?.Transitions ?? new List<WorkflowTransitionDefinitionDto>())
                .Where(t => t.ToState == stateName)
                .SelectMany(t => t.Notifications ?? new List<WorkflowTransitionNotificationDto>())
                .Select(n => JObject.FromObject(n).ToObject<WorkflowTransitionNotificationRuleDto>())
                .ToList();
        }

        /// <summary>
        /// The recipients of one request, by its target: the user; each user holding the role in the organisation (the
        /// role alone when none does); each user the actor context gives for the dynamic actor key.
        /// </summary>
        public async Task<List<(int? UserId, int? RoleId, string DynamicActorKey)>> ProcessRequestAsync(NotificationOrchestratorRequestDto request)
        {
            var recipients = new List<(int? UserId, int? RoleId, string DynamicActorKey)>();
            switch (request.TargetType)
            {
                case NotificationTargetType.User:
                    if (request.NotifyUserId.HasValue) recipients.Add((request.NotifyUserId, null, null));
                    break;
                case NotificationTargetType.Role:
                    if (!request.NotifyRoleId.HasValue) break;
                    int orgId = request.NotificationContext?.OrganisationId ?? 0;
                    var userIds = await _taskManagementRepo.GetRoleUserIdsAsync(orgId, request.NotifyRoleId.Value).ConfigureAwait(false);
                    recipients.AddRange(userIds.Select(id => ((int?)id, request.NotifyRoleId, (string)null)));
                    if (userIds.Count == 0) recipients.Add((null, request.NotifyRoleId, null));
                    break;
                case NotificationTargetType.DynamicActor:
                    if (request.NotifyDynamicActor != null && request.ActorContext != null
                        && request.ActorContext.TryGetValue(request.NotifyDynamicActor, out var actors) && actors != null)
                        recipients.AddRange(actors.Select(id => ((int?)id, (int?)null, request.NotifyDynamicActor)));
                    break;
            }
            return recipients;
        }
    }

    /// <summary>
    /// A workflow transition's notification with the channels its NotificationChannel names ("PWA", "In-App
    /// Notification", "Scheduler Log", "Email"; case, spaces, dashes and underscores ignored).
    /// </summary>
    public class WorkflowTransitionNotificationRuleDto : WorkflowTransitionNotificationDto
    {
        public bool NotifyForPWA => Channel == "pwa";
        public bool NotifyInAppNotification => Channel == "inapp" || Channel == "inappnotification";
        public bool NotifyForSchedulelog => Channel == "schedulelog" || Channel == "schedulerlog";
        public bool NotifyForEmail => Channel == "email";

        private string Channel => new string((NotificationChannel ?? string.Empty).ToLowerInvariant().Where(char.IsLetter).ToArray());
    }
}
