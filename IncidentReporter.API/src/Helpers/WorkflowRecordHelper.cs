using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The steps the workflow-driven module records (Kiken Yochi Training, Last Minute Risk
    /// Assessment, Inspection V2) share with HIRA V2: starting the record's workflow, moving it on
    /// a trigger, the action history entry, the record UID, the notification events of a
    /// transition and the Excel export of a list.
    /// </summary>
    public static class WorkflowRecordHelper
    {
        /// <summary>
        /// The user's mimeto role ids in the organisation, as the State Router reads them.
        /// </summary>
        public static List<int> GetUserRoleIds(MySqlConnection conn, int userId, int orgId)
        {
            return new UsersRepo(conn).GetUserMimetoRoleByUserIdOrgId(userId, orgId)
                .Where(x => x.MimetoRoleId.HasValue)
                .Select(x => x.MimetoRoleId.Value)
                .ToList();
        }

        /// <summary>
        /// Starts the workflow of a new record of the category with the start trigger; the error
        /// text is set when no start state is found.
        /// </summary>
        public static async Task<(InitialWorkflowStateResult Result, string Error)> StartAsync(MySqlConnection conn, int orgId, int moduleId, int categoryId, string startTrigger, int userId)
        {
            if (string.IsNullOrWhiteSpace(startTrigger))
                return (null, "Start trigger for record is not found.");

            var result = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
            {
                Dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(categoryId),
                StartTriggerName = startTrigger,
                User = new UserContextDto { UserId = userId, Roles = GetUserRoleIds(conn, userId, orgId) }
            }).ConfigureAwait(false);

            if (!result.IsSuccess)
                return (result, result.ErrorMessage);
            if (!result.StateTypeId.HasValue)
                return (result, "Unable to find any valid initial workflow state for the given organisation and module");
            return (result, null);
        }

        /// <summary>
        /// Moves the record on the trigger (no trigger: no move); on failure the handler has
        /// written the answer into response.
        /// </summary>
        public static Task<EntityStateTransitionResponseDto> TransitionAsync(MySqlConnection conn, int orgId, int moduleId, int entityId, string currentState,
            int createdBy, int categoryId, string trigger, string comments, string existingActionChecks, Dictionary<string, List<int>> actorContext, int userId, BaseResponse response)
        {
            return new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                orgId, moduleId, entityId, currentState, userId, GetUserRoleIds(conn, userId, orgId), createdBy,
                trigger, comments, response, ActionChecksHelper.ExtractActionsTaken(existingActionChecks),
                EntityStateWorkflowHandler.GetWorkflowDimensions(categoryId), actorContext);
        }

        /// <summary>
        /// The record's action history with the entry of this save appended.
        /// </summary>
        public static string AppendAction(string existingActionChecks, JToken checks, Dictionary<string, List<int>> actorContext,
            int userId, string userName, string stateName, ActorActionEntryDto recorded, DateTime utcNow)
        {
            return ActionChecksHelper.AppendAction(existingActionChecks, checks, actorContext, new ActionCheckEntryDto
            {
                UserId = userId,
                UserName = userName,
                StateName = stateName,
                DynamicActor = recorded?.DynamicActorKey,
                TimestampUtc = utcNow,
                ActionType = recorded?.ActionType,
                TransitionId = recorded?.TransitionId,
                Trigger = recorded?.Trigger,
                MatchedRuleId = recorded?.MatchedRuleId,
                StageOrder = recorded?.StageOrder,
                IsFinalizingAction = recorded?.IsFinalizingAction,
                GroupKey = recorded?.GroupKey,
                Comments = recorded?.Comments,
                ActedOn = recorded?.ActedOn
            });
        }

        /// <summary>
        /// The one transition history entry of a save, serialised as the checks row stores it.
        /// </summary>
        public static string TransitionHistory(string stateName, int? stateTypeId, string trigger, int userId, string userName, DateTime utcNow)
        {
            return JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo>
            {
                new AuditLogTransitionHistoryDbo
                {
                    StateName = stateName,
                    StateTypeId = stateTypeId,
                    Trigger = trigger,
                    UserId = userId,
                    UserName = userName,
                    TransitionedAt = utcNow
                }
            });
        }

        /// <summary>
        /// A new record UID: the parts the organisation's page flag uidOptionsKey lists (by
        /// default organisation, site and type short codes; a letter
        /// attribute such as I_SSC gives its letter) joined by its separator ("/"), and a
        /// five-digit serial one above the highest already used under the same prefix.
        /// </summary>
        public static async Task<string> GenerateUidAsync(MySqlConnection conn, int orgId, string uidOptionsKey, string typeAttribute,
            OrganisationDBO organisation, LocationDBO site, string typeShortCode, List<string> existingUids)
        {
            InspectionUIDFormatOptions formatOptions = null;
            var preferences = await new OrganisationRepo(conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
                var uidSetting = pageFlags?.FirstOrDefault(p => p.ContainsKey(uidOptionsKey));
                formatOptions = (uidSetting?[uidOptionsKey] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            }

            var attributes = formatOptions?.Attributes != null && formatOptions.Attributes.Any()
                ? formatOptions.Attributes
                : new List<string> { "OrganisationShortCode", "SiteShortCode", typeAttribute, "FiveDigitSerialNumber" };
            string separator = formatOptions?.Separator ?? "/";
            var optional = formatOptions?.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();
            foreach (var attribute in attributes)
            {
                if (optional.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(site?.SiteShortCode))
                    continue;
                if (attribute == "FiveDigitSerialNumber")
                    continue;
                if (attribute == "OrganisationShortCode")
                    parts.Add(organisation?.OrganisationShortCode);
                else if (attribute == "SiteShortCode")
                    parts.Add(site?.SiteShortCode);
                else if (attribute == typeAttribute)
                    parts.Add(typeShortCode);
                else if (attribute == "CurrentYear")
                    parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                else if (attribute.EndsWith("_SSC"))
                    parts.Add(attribute.Substring(0, attribute.Length - "_SSC".Length));
                else
                    throw new InvalidOperationException($"Unknown UID attribute: {attribute}");
            }

            string prefix = string.Join(separator, parts) + separator;
            int next = (existingUids ?? new List<string>())
                .Where(u => u != null && u.StartsWith(prefix))
                .Select(u => int.TryParse(u.Substring(prefix.Length), out int seq) ? seq : 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            parts.Add(next.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Gives every list item its associated module records (the primary ones), an empty list when it has none;
        /// a null or empty list is left as is.
        /// </summary>
        public static async Task AttachAssociatedModulesAsync<T>(string connectionString, int orgId, int moduleId, List<T> items,
            Func<T, int> id, Action<T, List<AssociatedModuleRecordDto>> setAssociatedModules)
        {
            if (items == null || !items.Any())
                return;

            var associatedModulesMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                connectionString, orgId, moduleId, items.Select(id).ToList(), true).ConfigureAwait(false);
            foreach (var item in items)
                setAssociatedModules(item, associatedModulesMap.TryGetValue(id(item), out var modules) ? modules : new List<AssociatedModuleRecordDto>());
        }

        /// <summary>
        /// The message for an organisation that does not exist or a site of it that does not (or is inactive); null
        /// when both are there.
        /// </summary>
        public static async Task<string> ValidateOrganisationAndSiteAsync(MySqlConnection conn, int orgId, int siteId)
        {
            var org = await new OrganisationRepo(conn).GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                return "No Organisation found for given orgId";
            }

            var location = new IncidentsRepo(conn).GetLocationByOrgIdAndId(orgId, siteId);
            if (location == null)
            {
                return "Site not found or inactive for given site Id";
            }

            return null;
        }

        /// <summary>
        /// The UID parts joined by the separator with a five-digit serial appended (always last): one above the
        /// highest numeric suffix the existing UIDs carry after the same prefix and separator, or 1 when none does.
        /// Other suffixes and UIDs of another format are not counted, gaps are never reused, values above 99999
        /// grow longer, and two creates running at the same time can read the same UIDs and give the same one.
        /// </summary>
        public static string AppendNextSerial(List<string> parts, string separator, IEnumerable<string> existingUids)
        {
            string prefix = string.Join(separator, parts) + separator;
            var serialNumbers = new List<int>();
            foreach (var uid in existingUids)
            {
                if (uid.StartsWith(prefix) && int.TryParse(uid.Substring(prefix.Length), out int serial))
                {
                    serialNumbers.Add(serial);
                }
            }

            parts.Add((serialNumbers.Any() ? serialNumbers.Max() + 1 : 1).ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Hands the transition's notifications for the record to the notification orchestrator's
        /// queue topic; nothing when the transition has none.
        /// </summary>
        public static void QueueTransitionNotifications(List<WorkflowTransitionNotificationDto> notifications, string entityType, int createdBy,
            string existingActionChecks, Dictionary<string, string> contextParams, Dictionary<string, List<int>> actorContext)
        {
            if (notifications == null || !notifications.Any())
                return;

            JToken actionChecks = string.IsNullOrWhiteSpace(existingActionChecks) ? null : JToken.Parse(existingActionChecks);
            var events = notifications.Select(n => new NotificationOrchestratorRequestDto
            {
                TemplateId = n.TemplateId,
                TargetType = n.TargetType,
                RecipientScopePolicy = n.RecipientScopePolicy,
                EntityType = entityType,
                NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, createdBy, actionChecks),
                NotifyRoleId = n.NotifyRoleId,
                NotifyDynamicActor = n.DynamicActorKey,
                EntityContext = new EntityContextDto { Parameters = contextParams },
                ActorContext = actorContext
            }).ToList();

            NsqHelper.AddToNSQ(events, ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"], false);
        }

        /// <summary>
        /// Writes the table as an Excel file under the exports folder of the site, uploads it and
        /// returns its relative path.
        /// </summary>
        public static string ExportExcel(string exportsFolderSettingKey, string fileName, DataTable table)
        {
            string exportsFolder = ConfigurationManager.AppSettings[exportsFolderSettingKey];
            string filePathToExport = Path.Combine(exportsFolder ?? "Exports", fileName + ".xls");
            string webRootPath = HttpContext.Current.Server.MapPath("~/" + filePathToExport);
            Directory.CreateDirectory(Path.GetDirectoryName(webRootPath));

            ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, table), new Dictionary<string, DataTable>(), webRootPath);
            AttachmentsHelper.UploadFileToS3(webRootPath, filePathToExport);
            return filePathToExport;
        }
    }
}
