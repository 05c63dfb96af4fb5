/*
 * Builds HIRA notification events for the risk-assessment business logic and reads HIRA settings
 * from organisation page flags and from assessment-type configuration JSON. Page flags are a JSON
 * array of dictionaries, and the first entry whose mimetoModuleId matches the HIRA module id
 * supplies either a risk-score colour map or a caller-named submit-notification config. The two
 * notification methods gather recipient ids, an org-local timestamp and display names, then push
 * an Event onto the topic named by the NOTIFICATIONS_TOPIC_NAME app setting through
 * NsqHelper.AddToNSQ. Signature settings come from the checks of the first "signature" section in
 * a type's configuration.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class RiskAssessmentBLL : BaseBLL
    {
        /// <summary>
        /// Runs synchronously and returns a completed task. Every lookup, including the admin
        /// query, date formatting and modifier name, runs before the admin check, so it runs even
        /// when no admin is found. RiskAssessmentStatusId must have a value, because .Value is read
        /// directly.
        /// </summary>
        private Task NotifyAdminOnHiraModification(int orgId, RiskAssessmentResponseDTO riskAssessment)
        {
            string orgTimeZone     = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            var    hiraModuleId    = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("HIRA");
            var    adminUserIds    = _repo.FetchAdminIdsFromOrg(orgId, hiraModuleId, riskAssessment.RiskAssessmentStatusId.Value);
            // ModifiedOn is shifted into the organisation's time zone before it is formatted with
            // the BATCH_START_DATE_FORMAT setting.
            var    initiatedOn     = TimeConverter.LocalTime(riskAssessment.ModifiedOn, orgTimeZone).ToString(ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"]);
            var    modifierName    = new OrganisationRepo(_conn).GetUserById(Convert.ToInt32(riskAssessment.ModifiedBy));

            // The event is pushed only when at least one admin id comes back; otherwise the method
            // just returns the completed task.
            if (adminUserIds.Any())
            {
                var notificationObject = new Event(Events.INFORM_ADMIN_FOR_HIRA_MODIFICATION.ToString());
                // UserIds goes into the event as a JSON string, for example "[4,9]", not as a list
                // object.
                notificationObject.Add("UserIds",       JsonConvert.SerializeObject(adminUserIds));
                notificationObject.Add("HiraId",        riskAssessment.Id);
                notificationObject.Add("HiraUid",       riskAssessment.Uid);
                notificationObject.Add("InitiatorName", modifierName);
                notificationObject.Add("InitiatedOn",   initiatedOn);
                notificationObject.Add("OrgId",         orgId);
                LogInfo("Pushing Inform to Admin for HIRA Modification Event to NSQ", null, nameof(NotifyAdminOnHiraModification));
                LogInfo("NotificationObject: {@Object}", notificationObject, nameof(NotifyAdminOnHiraModification));
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Returns a map from risk score to colour string. Every early exit returns an empty
        /// dictionary, never null, so callers can index it without a null check.
        /// </summary>
        private async Task<Dictionary<int, string>> FetchRiskScoreColorConfiguration(int orgId)
        {
            var riskScoreColorConfiguration = new Dictionary<int, string>();
            var hiraModuleId                = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("HIRA");

            var preferences = await new OrganisationRepo(_conn)
                .GetOrganisationPreferences(orgId)
                .ConfigureAwait(false);

            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
            {
                return riskScoreColorConfiguration;
            }

            // Because the value type is object, Newtonsoft leaves nested JSON values as JToken
            // instances, which is why the colour list is later converted with JToken.FromObject.
            var allFlags = JsonConvert
                .DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);

            if (allFlags == null || !allFlags.Any())
            {
                return riskScoreColorConfiguration;
            }

            // Only the first page-flag entry whose mimetoModuleId reads as the HIRA module id is
            // used; entries without the key or with a non-integer id are ignored.
            var hiraFlags = allFlags.FirstOrDefault(flag =>
                flag.ContainsKey("mimetoModuleId") && TryGetIntValue(flag["mimetoModuleId"], out var moduleId) && moduleId == hiraModuleId);

            // A HIRA entry without a RiskScoreColorConfiguration key, or with that key set to
            // null, gives an empty map.
            if (hiraFlags == null || !hiraFlags.ContainsKey("RiskScoreColorConfiguration") || hiraFlags["RiskScoreColorConfiguration"] == null)
            {
                return riskScoreColorConfiguration;
            }

            return BuildRiskScoreColorDictionary(JToken.FromObject(hiraFlags["RiskScoreColorConfiguration"])
                .ToObject<List<RiskScoreColorConfigDto>>());
        }

        /// <summary>
        /// Flattens the configs into a single lookup keyed by score. Configs with null Scores or a
        /// blank Color are skipped. A later config overwrites an earlier one for a shared score:
        /// [{Scores:[1,2],Color:"green"},{Scores:[2,3],Color:"red"}] gives {1:"green", 2:"red",
        /// 3:"red"}.
        /// </summary>
        private static Dictionary<int, string> BuildRiskScoreColorDictionary(List<RiskScoreColorConfigDto> configs)
        {
            var dict = new Dictionary<int, string>();

            if (configs == null)
                return dict;

            foreach (var config in configs)
            {
                if (config.Scores == null || string.IsNullOrWhiteSpace(config.Color)) continue;

                foreach (var score in config.Scores)
                {
                    dict[score] = config.Color;
                }
            }

            return dict;
        }

        private async Task<List<SignatureConfigSchema>> FetchSignatureConfigurationsFromHiraTypeId(int hiraTypeId)
        {
            // An unknown type id gives an empty list rather than null.
            var hiraType = await _repo.GetRiskAssessmentTypesById(hiraTypeId);
            if (hiraType == null)
            {
                return new List<SignatureConfigSchema>();
            }

            // An already parsed Configuration takes priority, and ConfigurationJson is parsed only
            // when that is null. JToken.Parse throws on malformed JSON.
            var configuration = hiraType.Configuration;
            if (configuration == null && !string.IsNullOrWhiteSpace(hiraType.ConfigurationJson))
            {
                configuration = JToken.Parse(hiraType.ConfigurationJson);
            }

            if (configuration == null)
            {
                return new List<SignatureConfigSchema>();
            }

            // Sections must be a JSON array; any other token type yields an empty list.
            var sections = configuration["Sections"];
            if (sections == null || sections.Type != JTokenType.Array)
            {
                return new List<SignatureConfigSchema>();
            }

            // Only the first section whose SectionType equals "signature", ignoring case, is used.
            // Null sections are skipped through the null-conditional index.
            var signatureSection = sections.FirstOrDefault(section =>
                section?["SectionType"] != null &&
                section["SectionType"].ToString().Equals("signature", StringComparison.OrdinalIgnoreCase));

            if (signatureSection == null || signatureSection["Checks"] == null)
            {
                return new List<SignatureConfigSchema>();
            }

            // Each check that has a SignatureConfiguration yields one schema, in check order.
            // Checks without one are dropped.
            return signatureSection["Checks"]
                .Where(check => check?["SignatureConfiguration"] != null)
                .Select(check => check["SignatureConfiguration"].ToObject<SignatureConfigSchema>())
                .ToList();
        }

        /// <summary>
        /// Does the same HIRA page-flag lookup as the colour method, but takes the module id and
        /// preferences from the caller and returns null, not an empty value, when nothing matches.
        /// flagName picks which key inside the HIRA entry is read.
        /// </summary>
        private static RiskAssessmentSubmitNotificationDto FetchHiraSubmitNotificationConfig(int hiraModuleId, OrganisationPreferences preferences, string flagName)
        {
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
            {
                return null;
            }

            var allFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            if (allFlags == null || !allFlags.Any())
            {
                return null;
            }

            var hiraFlags = allFlags.FirstOrDefault(flag =>
                flag.ContainsKey("mimetoModuleId") && TryGetIntValue(flag["mimetoModuleId"], out var moduleId) && moduleId == hiraModuleId);

            if (hiraFlags == null || !hiraFlags.ContainsKey(flagName))
            {
                return null;
            }

            var configToken = hiraFlags[flagName];
            // Values from the dictionary deserialisation are normally JToken and are converted
            // directly. Any other value is turned into a string and parsed as JSON.
            if (configToken is JToken token)
            {
                return token.ToObject<RiskAssessmentSubmitNotificationDto>();
            }

            return JsonConvert.DeserializeObject<RiskAssessmentSubmitNotificationDto>(configToken.ToString());
        }

        private async Task SendRiskAssessmentSubmitNotification(RiskAssessmentSubmitNotificationDto riskAssessmentSubmitNotificationConfig, RiskAssessmentResponseDTO riskAssessment)
        {
            // Nothing is sent unless the config names a non-zero status equal to the assessment's
            // current status and lists at least one role id. For example, config status 3 against
            // an assessment at status 2 returns at once.
            if (riskAssessmentSubmitNotificationConfig.RiskAssessmentStatusId == 0 ||
                riskAssessmentSubmitNotificationConfig.RiskAssessmentStatusId != riskAssessment.RiskAssessmentStatusId ||
                riskAssessmentSubmitNotificationConfig.MimetoRoleIds == null ||
                !riskAssessmentSubmitNotificationConfig.MimetoRoleIds.Any())
            {
                return;
            }

            var orgRepo = new OrganisationRepo(_conn);
            var userRepo = new UsersRepo(_conn);
            // Recipients are resolved from the role ids, scoped to the assessment's organisation
            // and site.
            var userIds = await _repo
                .FetchUserIdsBasedOnMimetoRoleIds(riskAssessment.OrganisationId, riskAssessmentSubmitNotificationConfig.MimetoRoleIds, riskAssessment.SiteId);
            // The current user is removed from the recipient list, every occurrence of it. If that
            // leaves nobody, no event is sent.
            userIds.RemoveAll(x => x == _currentUserDetails.CurentUserId);
            if (!userIds.Any())
            {
                return;
            }

            string orgTimeZone  = orgRepo.GetTimeZoneByOrgId(riskAssessment.OrganisationId);
            // Unlike the admin notification, the timestamp here is the creation time converted to
            // org-local time, not the modification time.
            var createdOn       = TimeConverter.LocalTime(riskAssessment.CreatedOn, orgTimeZone).ToString(ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"]);
            var modifierName    = userRepo.GetUserDisplayName(_currentUserDetails.CurentUserId);

            var notificationObject = new Event(Events.SEND_HIRA_STATUS_NOTIFICATION.ToString());
            notificationObject.Add("UserIds",        JsonConvert.SerializeObject(userIds));
            notificationObject.Add("HiraId",         riskAssessment.Id);
            notificationObject.Add("HiraUid",        riskAssessment.Uid);
            // InitiatorName carries the creator's name, while ModifiedByName carries the current
            // user's display name from UsersRepo.
            notificationObject.Add("InitiatorName",  riskAssessment.CreatedByName);
            notificationObject.Add("ModifiedByName", modifierName);
            notificationObject.Add("InitiatedOn",    createdOn);
            notificationObject.Add("OrgId",          riskAssessment.OrganisationId);

            LogInfo("Sending HIRA submit notification to role-based users", null, nameof(SendRiskAssessmentSubmitNotification));
            LogInfo("NotificationObject: {@Object}", notificationObject, nameof(SendRiskAssessmentSubmitNotification));

            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }
    }
}
