/*
 * For each id from GetAllActiveOrganisations, reads the organisation's preferences and the module
 * id found by the name "Inspection V2", and reads three settings from that module's page-flag
 * entries. If the reminder is on, it fetches the due inspections, groups them by the user who
 * created them, and pushes one event per organisation to the notifications NSQ topic. Each setting
 * reader goes through GetPageFlagConfig, which parses the PageFlags JSON again on every call. A
 * single try wraps the whole loop, so one failing organisation ends the run for the rest, and the
 * error is logged rather than thrown.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class InspectionV2NextDueDateReminderHelper : PelrivoHelper
    {
        /// <summary>
        /// Comes from the constructor argument or else the CONNECTION_STRING setting, and is shared
        /// by every repository the run creates.
        /// </summary>
        private readonly string _conn;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public InspectionV2NextDueDateReminderHelper(string connectionString = null)
        {
            _conn = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        public async Task NextInspectionV2CreationReminderExecuteAsync()
        {
            InspectionV2Repo inspectionV2Repo = new InspectionV2Repo(_conn);
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            try
            {
                _logger.Info($"{Events.NEXT_INSPECTION_V2_CREATION_NOTIFICATION} - Fetching inspection V2 reminders for current timestamp...");


                List<int> orgIds = organisationRepo.GetAllActiveOrganisations();
                foreach (int orgId in orgIds)
                {
                    OrganisationPreferences preferences = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);

                    // This lookup runs once per organisation; the same id picks the page-flag
                    // entry and is passed to the due-inspection query.
                    int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Inspection V2");
                    // Each organisation turns the reminder on, and sets its days ahead and its state types, in the
                    // Inspection V2 module's page flags.
                    if (!EnableNextInspectionReminderNotification(preferences, moduleId))
                    {
                        continue;
                    }
                    // Without a flag these fall back to 0 days and an empty status list, which are
                    // passed to the query unchanged.
                    int daysBeforeReminder = GetDaysBeforeReminderFlag(preferences, moduleId);
                    List<int> inspectionStatusIds = GetAllowedNextInspectionCreationStatusIds(preferences, moduleId);
                    List<InspectionDueTodayResponseDto> inspectionData = await inspectionV2Repo.GetCreationInspectionsV2DueAsync(orgId, moduleId, daysBeforeReminder, inspectionStatusIds).ConfigureAwait(false);
                    Dictionary<int, List<InspectionDueTodayResponseDto>> userInspectionData = MapInspectionsByCreatedByUser(inspectionData);

                    if (userInspectionData == null || userInspectionData.Count == 0)
                    {
                        _logger.Info($"{Events.NEXT_INSPECTION_V2_CREATION_NOTIFICATION} - No inspection V2 reminders found for the current Date.");
                    }
                    else
                    {
                        _logger.Info($"{Events.NEXT_INSPECTION_V2_CREATION_NOTIFICATION} - Fetched inspection V2 reminders for {userInspectionData.Count} users.");

                        // There is one event per organisation. Newtonsoft writes the int
                        // dictionary keys as JSON strings, for example {"5":[...]}.
                        Event e = new Event(Events.NEXT_INSPECTION_V2_CREATION_NOTIFICATION.ToString());
                        e.Add("NextInspectionV2CreationReminder", JsonConvert.SerializeObject(userInspectionData));

                        NsqHelper.AddToNSQ(e, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                        _logger.Info($"{Events.NEXT_INSPECTION_V2_CREATION_NOTIFICATION} - Notification successfully pushed to NSQ.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while executing NextInspectionV2CreationReminderExecuteAsync");
                _exceptionLogger.Error(ex, "Error while executing NextInspectionV2CreationReminderExecuteAsync");
            }
        }


        /// <summary>
        /// Drops rows whose CreatedByUserId is 0 or less, groups the rest by creator, and keeps the
        /// first row for each InspectionId within each user. Example: (user 5, inspection 10), (5,
        /// 10), (5, 11), (0, 12) gives {5: [10, 11]}.
        /// </summary>
        private static Dictionary<int, List<InspectionDueTodayResponseDto>> MapInspectionsByCreatedByUser(List<InspectionDueTodayResponseDto> inspectionData)
        {
            if (inspectionData == null || inspectionData.Count == 0)
            {
                return new Dictionary<int, List<InspectionDueTodayResponseDto>>();
            }
            return inspectionData
                .Where(i => i.CreatedByUserId > 0)
                .GroupBy(i => i.CreatedByUserId)
                .ToDictionary(g => g.Key, g => g.GroupBy(i => i.InspectionId).Select(g2 => g2.First()).ToList());
        }



        /// <summary>
        /// A missing entry gives false, and Convert.ToBoolean(null) also gives false. A JSON true
        /// or the string "true" enables the reminder; any other string throws FormatException,
        /// which reaches the caller's catch.
        /// </summary>
        private static bool EnableNextInspectionReminderNotification(OrganisationPreferences preferences, int moduleId)
        {
            var pageConfig = GetPageFlagConfig(preferences, moduleId, "EnableNextInspectionReminderNotification");
            return pageConfig != null && Convert.ToBoolean(pageConfig["EnableNextInspectionReminderNotification"]);
        }

        /// <summary>
        /// Newtonsoft reads JSON integers into an object dictionary as long, so Convert.ToInt32
        /// narrows them, and a value beyond int range throws OverflowException. A numeric string
        /// such as "7" also converts.
        /// </summary>
        private static int GetDaysBeforeReminderFlag(OrganisationPreferences preferences, int moduleId)
        {
            var pageConfig = GetPageFlagConfig(preferences, moduleId, "DaysBeforeNextInspectionReminder");
            if (pageConfig == null || pageConfig["DaysBeforeNextInspectionReminder"] == null)
            {
                return 0;
            }
            return Convert.ToInt32(pageConfig["DaysBeforeNextInspectionReminder"]);
        }

        /// <summary>
        /// A JSON array arrives as a JArray, so the first branch is the usual path. Any other shape
        /// is round-tripped through JSON text. Any conversion failure yields an empty list instead
        /// of stopping the run.
        /// </summary>
        private static List<int> GetAllowedNextInspectionCreationStatusIds(OrganisationPreferences preferences, int moduleId)
        {
            var pageConfig = GetPageFlagConfig(preferences, moduleId, "AllowedNextInspectionCreationStatusIds");
            if (pageConfig == null || pageConfig["AllowedNextInspectionCreationStatusIds"] == null)
            {
                return new List<int>();
            }

            try
            {
                if (pageConfig["AllowedNextInspectionCreationStatusIds"] is JArray jArray)
                {
                    return jArray.ToObject<List<int>>();
                }
                return JsonConvert.DeserializeObject<List<int>>(JsonConvert.SerializeObject(pageConfig["AllowedNextInspectionCreationStatusIds"])) ?? new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// Returns null when PageFlags is null, blank or the JSON literal null. Malformed JSON
        /// throws from DeserializeObject and is not caught here.
        /// </summary>
        private static Dictionary<string, object> GetPageFlagConfig(OrganisationPreferences preferences, int moduleId, string key)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return null;
            }

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            if (pageFlags == null)
            {
                return null;
            }

            // Takes the first page-flag entry for this module that also has the requested key, so
            // entries for the same module without that key are passed over. A non-numeric
            // mimetoModuleId makes Convert.ToInt32 throw.
            return pageFlags.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId && p.ContainsKey(key));
        }
    }
}
