/*
 * Checks that the notification sender mails a daily report to every address in a report entry. One
 * entry with two addresses and a unique HTML body is serialized as a JSON string. That string is
 * published as the DailyReportNotifications value of one event, and the gateway requests are
 * polled until each address has its own matching mail or 90 seconds pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NotificationSenderReportTests
    {
        /// <summary>
        /// The daily report that the RenewalReminder's daily job queues (DAILY_REPORT_EMAIL_NOTIFICATION with its
        /// DailyReportNotifications list) is taken by the running sender (004) and mailed, one message per address,
        /// through the notification gateway stand-in.
        /// </summary>
        [Fact]
        public void DailyReportIsMailedToEachAddress()
        {
            // A GUID in the body text lets the check tell this run's mails from older ones.
            string marker = "Open items " + Guid.NewGuid().ToString("N");
            // The list is serialized here and then sent as a string value inside the event, so it
            // ends up JSON-encoded twice in the published message.
            string reports = JsonConvert.SerializeObject(new[]
            {
                new { UserId = 1, UserEmail = new[] { "ehs@daily.test", "head@daily.test" }, OrganisationId = 1, OrganisationName = "Daily Org", EmailBody = "<p>" + marker + "</p>" },
            });

            // The sender gets a queue folder of its own; the old value is restored in the finally
            // block.
            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-report"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    producer.Publish("notifications", JsonConvert.SerializeObject(new
                    {
                        EventName = "DAILY_REPORT_EMAIL_NOTIFICATION",
                        EventArgs = new[] { new { Key = "DailyReportNotifications", Value = reports } },
                    }));
                    producer.Stop();

                    // The address must appear in double quotes, so it has to be a whole JSON
                    // string, and the subject text built from OrganisationName must be present
                    // too.
                    Func<string, bool> mailed = to => TestEnv.StandInRequests().Select(r => (string)r["body"] ?? "").Any(body =>
                        body.Contains(marker) && body.Contains("\"" + to + "\"") && body.Contains("Daily Reminder - Daily Org"));
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    // The wait ends only when both addresses are matched, since a single mail
                    // naming both would not satisfy two separate checks per address.
                    while (DateTime.UtcNow < deadline && !(mailed("ehs@daily.test") && mailed("head@daily.test")))
                        Thread.Sleep(500);

                    string log = sender.Output;
                    Assert.True(mailed("ehs@daily.test") && mailed("head@daily.test"), "no daily report mail to each address; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }
    }
}
