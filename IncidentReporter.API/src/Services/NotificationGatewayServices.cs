using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.API.Services
{
    /// <summary>
    /// Where the notification gateway is (ALRATEC-X-URL + ALRATEC-X-NOTIFICATIONS_ROUTE) and its key
    /// (ALRATEC-X-SERVER_API_KEY), as UsersBLL.SendMessage reads them.
    /// </summary>
    public class NotificationGatewaySettings
    {
        public string BaseUrl { get; set; }
        public string NotificationsRoute { get; set; }
        public string ApiKey { get; set; }

        public static NotificationGatewaySettings FromAppSettings()
        {
            return new NotificationGatewaySettings
            {
                BaseUrl = ConfigurationManager.AppSettings["ALRATEC-X-URL"],
                NotificationsRoute = ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"],
                ApiKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY")
            };
        }
    }

    /// <summary>
    /// Posts notifications of one channel type to the notification gateway, with the gateway's key and the signed-in
    /// user's bearer token; true when the gateway took it.
    /// </summary>
    public abstract class NotificationGatewayService
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly NotificationGatewaySettings _settings;
        private readonly string _channelType;

        protected NotificationGatewayService(NotificationGatewaySettings settings, string channelType)
        {
            _settings = settings;
            _channelType = channelType;
        }

        public async Task<bool> PostAsync(JObject data, string authBearerToken, string appName)
        {
            var body = new JObject { ["ChannelType"] = _channelType, ["ApplicationId"] = appName, ["Data"] = data };
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_settings.BaseUrl), _settings.NotificationsRoute))
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("x-api-key", _settings.ApiKey ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(authBearerToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authBearerToken);
            using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                return response.IsSuccessStatusCode;
        }
    }

    /// <summary>In-app notifications through the notification gateway.</summary>
    public class InAppNotificationGatewayService : NotificationGatewayService
    {
        public InAppNotificationGatewayService(NotificationGatewaySettings settings) : base(settings, "InAppNotification") { }
    }

    /// <summary>Schedule log entries (a notification's recipients and when it went out) through the notification gateway.</summary>
    public class ScheduleLogGatewayService : NotificationGatewayService
    {
        public ScheduleLogGatewayService(NotificationGatewaySettings settings) : base(settings, "ScheduleLog") { }
    }

    /// <summary>Writes a notification's schedule log entry: its data, timed now (UTC) in the user's time zone.</summary>
    public class ScheduleNotificationUtil
    {
        private readonly ScheduleLogGatewayService _gateway;

        public ScheduleNotificationUtil(ScheduleLogGatewayService gateway)
        {
            _gateway = gateway;
        }

        public Task<bool> LogAsync(JObject data, string userTimeZone, string authBearerToken, string appName)
        {
            var entry = (JObject)data.DeepClone();
            entry["ScheduledOnUtc"] = DateTime.UtcNow;
            entry["TimeZone"] = userTimeZone;
            return _gateway.PostAsync(entry, authBearerToken, appName);
        }
    }

    /// <summary>
    /// Sends one notification request to its recipients: the in-app notification and its schedule log entry, side by
    /// side.
    /// </summary>
    public class NotificationBatchUtil
    {
        private readonly InAppNotificationGatewayService _gateway;

        public NotificationBatchUtil(InAppNotificationGatewayService gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// The task sending the request to the recipients' users (a recipient given by its role alone stands for the
        /// role's users in the organisation); null when there is no request or no recipient.
        /// </summary>
        public Task BuildParallelTask(NotificationOrchestratorRequestDto request, string authBearerToken, int orgId, string appName, string domainName,
            List<(int? UserId, int? RoleId, string DynamicActorKey)> taskRecipientsList, string recipientType, string userTimeZone,
            TaskManagementRepo taskManagementRepo, ScheduleNotificationUtil scheduleUtil)
        {
            if (request == null || taskRecipientsList == null || taskRecipientsList.Count == 0) return null;
            return SendAsync(request, authBearerToken, orgId, appName, domainName, taskRecipientsList, recipientType, userTimeZone, taskManagementRepo, scheduleUtil);
        }

        private async Task SendAsync(NotificationOrchestratorRequestDto request, string authBearerToken, int orgId, string appName, string domainName,
            List<(int? UserId, int? RoleId, string DynamicActorKey)> recipients, string recipientType, string userTimeZone,
            TaskManagementRepo taskManagementRepo, ScheduleNotificationUtil scheduleUtil)
        {
            var userIds = recipients.Where(r => r.UserId.HasValue).Select(r => r.UserId.Value).ToList();
            foreach (int roleId in recipients.Where(r => !r.UserId.HasValue && r.RoleId.HasValue).Select(r => r.RoleId.Value).Distinct())
                userIds.AddRange(await taskManagementRepo.GetRoleUserIdsAsync(orgId, roleId).ConfigureAwait(false));
            var data = new JObject
            {
                ["TemplateId"] = request.TemplateId,
                ["OrganisationId"] = orgId,
                ["ModuleId"] = request.ModuleId ?? request.NotificationContext?.ModuleId,
                ["EntityType"] = request.EntityType,
                ["EntityId"] = request.NotificationContext?.EntityId,
                ["Parameters"] = JObject.FromObject(request.EntityContext?.Parameters ?? new Dictionary<string, string>()),
                ["RecipientType"] = recipientType,
                ["UserIds"] = new JArray(userIds.Distinct()),
                ["DomainName"] = domainName
            };
            await Task.WhenAll(_gateway.PostAsync(data, authBearerToken, appName), scheduleUtil.LogAsync(data, userTimeZone, authBearerToken, appName)).ConfigureAwait(false);
        }
    }
}
