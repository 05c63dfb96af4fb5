/*
 * Queues training-nomination reminder events for a single organisation whose id comes from
 * configuration. The run exits early unless the organisation's "EnableTniNominationButton"
 * preference is on. Batches are fetched with a wide UTC window, then bucketed by their start date
 * in the organisation's time zone. Batches starting the day after tomorrow get a reminder event,
 * and those starting tomorrow get an overdue event. Each non-empty bucket is sent as one bulk
 * event on the notifications topic.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models;
using Events = IncidentReporter.RenewalReminder.Models.Events;
using System.Linq;
using Newtonsoft.Json;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class BatchReminderHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public async Task ProcessBatchReminders()
        {
            string connString = AppConfig.Get("CONNECTION_STRING");
            // This is parsed before the try block, so a non-numeric value throws to the caller
            // instead of being logged here.
            int orgId = Convert.ToInt32(AppConfig.Get("BRIDAZA_ORG_ID"));

            try
            {
                _logger.Debug("## Started Batch Reminder Cron Job ##");

                using (MySqlConnection conn = new MySqlConnection(connString))
                {
                    var orgRepo = new OrganisationRepo(conn);
                    var coursesRepo = new CoursesRepo(conn);
                    // False is passed as the fallback, so the job stays off when the flag is
                    // absent.
                    var enableNominationsCronJob = Utils.GetValueFromPageFlags(await orgRepo.GetOrganisationPreferences(orgId),"EnableTniNominationButton", false);
                    if (!enableNominationsCronJob)
                    {
                        _logger.Info($"[Batch Reminder Job] Nominations disabled for OrgId: {orgId}. Exiting silently.");
                        return;
                    }
                    _logger.Info($"[Batch Reminder Job] Processing OrgId: {orgId}");

                    // 1. Get Org Timezone
                    string orgTimeZoneId = orgRepo.GetTimeZoneByOrgId(orgId) ?? "India Standard Time";
                    // The id is looked up among the system's time zones. An unknown id throws and
                    // is handled by the outer catch, and no reminders are sent.
                    TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZoneId);

                    DateTime utcNow = DateTime.UtcNow;
                    // The UTC window, from one day back to four days ahead, is wider than the two
                    // local days wanted, so it covers them for any offset. For example, at
                    // UTC+5:30 and 20:00 UTC on day D, local today is D+1. The wanted local dates
                    // are D+2 and D+3, and D+3 at 00:00 local is D+2 at 18:30 UTC, which is inside
                    // the window.
                    DateTime overdueUtcYesterday = utcNow.AddDays(-1);
                    DateTime upperBoundUtc = utcNow.AddDays(4);
                    DateTime localToday = TimeZoneInfo.ConvertTimeFromUtc(utcNow, orgTimeZone).Date;
                    DateTime upperBoundLocalDate = localToday.AddDays(2);
                    DateTime lowerBoundLocalDate = localToday.AddDays(1);

                    var upcomingBatches = await coursesRepo.GetUpcomingBatchesInWindowAsync(orgId, overdueUtcYesterday, upperBoundUtc);

                    if (upcomingBatches == null || !upcomingBatches.Any())
                    {
                        _logger.Debug("No upcoming batches found in the target window.");
                        return; // Nothing to process
                    }

                    // In-memory grouping
                    var processingBatches = new List<CourseBatchesDBO>();
                    var overdueProcessingBatches = new List<CourseBatchesDBO>();


                    foreach (var batch in upcomingBatches)
                    {
                        // StartDate is treated as UTC whatever its stored Kind, then converted to
                        // a local calendar date for the comparisons below.
                        DateTime batchLocalDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(batch.StartDate, DateTimeKind.Utc), orgTimeZone).Date;

                        // Only these two local dates are used. Batches in the window that start
                        // today or later than the day after tomorrow are ignored.
                        if (batchLocalDate == upperBoundLocalDate) // Day AFTER tomorrow
                        {
                            processingBatches.Add(batch);
                        }
                        else if (batchLocalDate == lowerBoundLocalDate) // Strictly Tomorrow
                        {
                            overdueProcessingBatches.Add(batch);
                        }
                    }

                    // 2. Push the bulk reminder notifications

                    if (processingBatches.Any())
                    {
                        PushBulkBatchReminderNotification(orgId, processingBatches, Events.TRAINING_NOMINATION_REMINDER.ToString());
                    }

                    if (overdueProcessingBatches.Any())
                    {
                        PushBulkBatchReminderNotification(orgId, overdueProcessingBatches, Events.TRAINING_NOMINATION_REMINDER_OVERDUE.ToString());
                    }
                }

                _logger.Debug("## Ended Batch Reminder Cron Job ##");
            }
            catch (Exception ex)
            {
                _logger.Error ("Could not process batch reminder execution");
                _exceptionLogger.Error(ex);
            }
        }

        /// <summary>
        /// One event covers the whole bucket. Each batch becomes a TniId/BatchId pair in a JSON
        /// list, and a missing id becomes 0.
        /// </summary>
        private static void PushBulkBatchReminderNotification(int orgId, List<CourseBatchesDBO> batches, string eventName)
        {
            var objEvent = new IncidentReporter.DAL.Models.Event(eventName);
            objEvent.Add("OrgId", orgId);

            var batchIdsList = batches.Select(b => new BulkBatchPayload
            {
                TniId = b.TrainingNeedIdentificationId.GetValueOrDefault(),
                BatchId = b.Id.GetValueOrDefault()
            }).ToList();

            objEvent.Add("BatchesList", JsonConvert.SerializeObject(batchIdsList));
            NsqHelper.AddToNSQ(objEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

            _logger.Info($"[Batch Reminder Job] Pushed BULK {eventName} | OrgId={orgId} | Total Batches={batches.Count}");
        }
    }
}
