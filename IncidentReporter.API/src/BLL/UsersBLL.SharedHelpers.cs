using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System.Configuration;
using IncidentReporter.API.Handlers;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Members the other parts of UsersBLL call: the user export's column helpers, a company's short code, and the module type
    /// helpers of the user's module associations.
    /// </summary>
    public sealed partial class UsersBLL
    {
        /// <summary>One column of the user export: its header and how a user's cell is read (the second argument is the organisation's time zone).</summary>
        private sealed class ColumnDefinition
        {
            public string Header { get; }
            public Func<UserDBO, string, object> Value { get; }

            public ColumnDefinition(string header, Func<UserDBO, string, object> value)
            {
                Header = header;
                Value = value;
            }
        }

        /// <summary>A date column shown in the organisation's local time in the export date format; empty when no date.</summary>
        private static ColumnDefinition CreateDateColumn(string header, Func<UserDBO, DateTime?> getDate, string dateFormat)
        {
            return new ColumnDefinition(header, (u, timeZone) =>
            {
                var date = getDate(u);
                if (!date.HasValue)
                    return string.Empty;
                var local = string.IsNullOrWhiteSpace(timeZone) ? date.Value : TimeConverter.LocalTime(date.Value, timeZone);
                return Utils.FormatDateTime(local, dateFormat);
            });
        }

        /// <summary>A name as exported: trimmed, inner runs of white space made one space.</summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            return Regex.Replace(name.Trim(), @"\s+", " ");
        }

        private static string GetUserStatus(bool? isActiveUser)
        {
            return isActiveUser == true ? "Active" : "Inactive";
        }

        /// <summary>A company's short code from its name: the initials of its words, upper case (the first three letters for a one-word name).</summary>
        private static string CreateShortCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            var words = Regex.Split(name.Trim(), @"[^A-Za-z0-9]+").Where(w => w.Length > 0).ToList();
            if (words.Count == 0)
                return string.Empty;
            var code = words.Count == 1
                ? words[0].Substring(0, Math.Min(3, words[0].Length))
                : string.Concat(words.Select(w => w[0]));
            return code.ToUpperInvariant();
        }
            /// <summary>
        /// The WhatsApp message carrying a one-time password: the notification gateway's 360Dialog
        /// template message (as VisitorManagementBll builds its PWA link), template
        /// OTP_WHATSAPP_TEMPLATE_NAME with the code as its one body parameter.
        /// </summary>
        public string BuildOtpWhatsappPayload(string fullPhone, string otp)
        {
            int channelId = Convert.ToInt32(ConfigurationManager.AppSettings["ALRATEC-X-360WA_PROVIDER_ID"]);
            var payload = new
            {
                channelId = channelId,
                message = new
                {
                    to = fullPhone.Replace("+", string.Empty),
                    channel = "whatsapp",
                    type = "template",
                    template = new
                    {
                        @namespace = AppConfig.Get("360_DIALOG_NAME_SPACE"),
                        name = ConfigurationManager.AppSettings["OTP_WHATSAPP_TEMPLATE_NAME"],
                        language = new { policy = "deterministic", code = "en" },
                        components = new object[]
                        {
                            new
                            {
                                type = "body",
                                sub_type = default(string),
                                parameters = new object[] { new { type = "text", text = otp } }
                            }
                        }
                    }
                }
            };
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>Posts a message payload to the notification gateway (ALRATEC-X-URL + ALRATEC-X-NOTIFICATIONS_ROUTE); true when it took it.</summary>
        public bool SendMessage(string payload)
        {
            try
            {
                var client = new RestClient { BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"]) };
                var request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);
                request.AddHeader("x-api-key", AppConfig.Get("ALRATEC-X-SERVER_API_KEY"));
                request.AddParameter("application/json; charset=utf-8", payload, ParameterType.RequestBody);
                request.RequestFormat = DataFormat.Json;
                var result = client.Execute(request);
                _logger.Info("Message gateway answered {0}", (int)result.StatusCode);
                return result.IsSuccessful;
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex);
                return false;
            }
        }

        /// <summary>The category table of each module by its name (shared with IncidentsBLL).</summary>
        private readonly Dictionary<string, ModuleMetaConfig> _moduleMetaByName = IncidentsBLL._moduleMetaByName;

        private VisitorsRepo _visitorsRepo => new VisitorsRepo(_conn);

        private UtilityRepo _utilityRepo => new UtilityRepo(_conn);

        /// <summary>Queues the notification of an edited portal user (the AddUserEventToQueue event, with the edit's event name).</summary>
        private void UpdateUserEventToQueue(string orgName, string displayName, string email, string password, string eventName,
            string userDivisions, string userIncidentSites, string oldEmail, string userUid, string whatsAppNumber, int organisationId)
        {
            AddUserEventToQueue(orgName, displayName, email, password, eventName, userDivisions, userIncidentSites,
                oldEmail: oldEmail, whatsAppNumber: whatsAppNumber, userUid: userUid, organisationId: organisationId);
        }

        /// <summary>Queues the notification of an edited app user (the AddAppUserEventToQueue event, with the edit's event name).</summary>
        private void UpdateAppUserEventToQueue(string orgName, string displayName, string email, string password, string userUid,
            string mobileNumber, string eventName, string userDivisions, string userIncidentSites, int organisationId)
        {
            AddAppUserEventToQueue(orgName, displayName, email, password, userUid, mobileNumber, eventName,
                userDivisions, userIncidentSites, organisationId: organisationId);
        }

        /// <summary>
        /// Records that the user's consent to the organisation is asked for on the given medium:
        /// a pending consent row with a fresh reference id, which the consent answer names.
        /// </summary>
        private UserConsentDBO CreateUserConsentRecord(int userId, int orgId, UserConsentMedium medium, int createdBy)
        {
            var now = DateTime.UtcNow;
            var consent = new UserConsentDBO
            {
                UserId = userId,
                OrgId = orgId,
                ConsentStatus = UserConsentStatus.Pending,
                NotificationMedium = medium,
                ReferenceId = Guid.NewGuid().ToString("N"),
                CreatedOn = now,
                ModifiedOn = now,
                CreatedBy = createdBy,
                ModifiedBy = createdBy,
                Status = RecordStatus.Active
            };
            _repo.AddUserConsentRecord(consent);
            return consent;
        }

        /// <summary>
        /// Replaces the user's module type mappings of the modules named in the new mappings: the
        /// old ones of each such module are deactivated, the new ones inserted.
        /// </summary>
        private async Task UpdateUserModuleAssociationsAsync(int organisationId, int userId, int mimetoRoleId,
            List<UserModuleTypeMappingDbo> mappings, MySqlTransaction transaction)
        {
            foreach (var moduleId in mappings.Select(m => m.ModuleId).Distinct())
            {
                await _repo.DeactivateAllModuleTypesForModuleAsync(organisationId, userId, moduleId, transaction).ConfigureAwait(false);
            }
            await _repo.InsertUserModuleTypeMappingsAsync(mappings, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// The types (categories, job types, asset types ...) a user can be given in each visible
        /// module of the organisation that has them, for the user's sites.
        /// </summary>
        private List<UserModuleTypesDto> BuildUserModuleTypes(int orgId, List<Modules> modulesConfig, UserModuleTypeFilterDto filter, HashSet<int> visibleModules)
        {
            var lookups = new List<KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>>
            {
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Safety Alerts", _repo.GetSafetyAlertCategories),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Action Trackers", _repo.GetActionTrackerCategories),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Incident Management", _repo.GetIncidentCategories),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Inspection", _repo.GetInspectionTypes),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Audit Management", _repo.GetAuditTypes),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("MOC", _repo.GetMocCategories),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Library", _repo.GetPillarCategories),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Work Permit", _repo.GetWorkPermitJobTypes),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Tasks", _repo.GetActionTrackerStatuses),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Investigations", _repo.GetInvestigationCategories),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Assets", _repo.GetAssetTypesForUserModule),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("HIRA", _repo.GetHiraTypes),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Health", _repo.GetHealthRecordTypes),
                new KeyValuePair<string, Func<int, UserModuleTypeFilterDto, int, List<UserModuleTypeCategoryDto>>>("Safety Kaizen", _repo.GetKaizenCategories)
            };

            var result = new List<UserModuleTypesDto>();
            foreach (var lookup in lookups)
            {
                var module = FindModule(modulesConfig, lookup.Key);
                if (module == null || !visibleModules.Contains(module.Id))
                    continue;
                result.Add(new UserModuleTypesDto
                {
                    ModuleId = module.Id,
                    ModuleName = module.ModuleName,
                    Types = lookup.Value(orgId, filter, module.Id) ?? new List<UserModuleTypeCategoryDto>()
                });
            }
            return result;
        }
    }
}
