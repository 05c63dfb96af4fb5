using NLog;
using System;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// First job of CRON_EXECUTE: the periodic reminders that no other event starts. It queues the
    /// escalation mail of each incident whose division's escalation day is today, then the overdue
    /// and return-due PPE reminders. Each runs to its end before the next starts, and a failure in
    /// one is logged without stopping the other.
    /// </summary>
    public class CronHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public void CronExecution()
        {
            _logger.Debug("## Started Cron Execution ##");
            try
            {
                new EscalatedIncidentHelper().SendEscaltedEmail();
            }
            catch (Exception ex)
            {
                LogError(ex, null);
            }

            try
            {
                new PPEReminderHelper().PPEReminderExecute();
            }
            catch (Exception ex)
            {
                LogError(ex, null);
            }
            _logger.Debug("## Ended Cron Execution ##");
        }
    }
}
