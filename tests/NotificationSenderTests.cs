using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NotificationSenderTests
    {
        /// <summary>
        /// The OTP event, published on the OTP topic the way the API's UsersBLL.AddOTPEventToQueue publishes it, is
        /// taken by the running notification sender (004) and sent as an SMS through the notification gateway stand-in.
        /// </summary>
        [Fact]
        public void OtpEventIsSentThroughTheGateway()
        {
            const string exe = "out/notif/IncidentReporter.NotificationSender.exe";
            string topic = XDocument.Load(Path.Combine(TestEnv.Root, exe + ".config")).Descendants("add")
                .First(a => (string)a.Attribute("key") == "OTP_NOTIFICATIONS_TOPIC_NAME").Attribute("value").Value;
            string mobileNumber = "+1555" + (DateTime.UtcNow.Ticks % 10000000).ToString("D7");
            string otp = (DateTime.UtcNow.Ticks / 7 % 1000000).ToString("D6");

            // A queue folder of this test's own (the sender started below inherits it), so no other sender on the
            // machine takes the message.
            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test"));
            try
            {
            using (var sender = TestEnv.StartProgram(exe))
            {
                var producer = new NsqSharp.Producer("127.0.0.1:4150");
                producer.Publish(topic, JsonConvert.SerializeObject(new
                {
                    EventName = "SEND_OTP",
                    EventArgs = new[] { new { Key = "MobileNumber", Value = mobileNumber }, new { Key = "OTP", Value = otp } },
                }));
                producer.Stop();

                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline && !SentToGateway(mobileNumber, otp))
                    Thread.Sleep(500);

                string log = sender.Output;
                Assert.True(SentToGateway(mobileNumber, otp), "no gateway request with the OTP; sender output:\n" +
                    (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
            }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        /// <summary>
        /// A suggestion sent to the API (POST Organisations/{orgId}/Suggestions) is queued as SUGGESTION_REQUEST; the
        /// running sender (004, on the API's queue folder) mails it through the gateway stand-in.
        /// </summary>
        [Fact]
        public async Task SuggestionFromTheApiIsMailedThroughTheGateway()
        {
            int orgId;
            using (var db = TestEnv.OpenDb())
                orgId = Convert.ToInt32(new MySqlCommand("INSERT INTO organisations (organisation_name, sub_domain, status) VALUES ('Notified Org', 'notified-org', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            string text = "Paint the stairs " + Guid.NewGuid().ToString("N");

            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                var sent = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions",
                    new { Name = "Ann", PhoneNumber = "+15550002", Suggestion = text });
                Assert.True(sent.Status == 200 && (string)sent.Body["Status"] == "Success", "POST Suggestions: " + TestEnv.Show(sent));

                Func<bool> mailed = () => TestEnv.StandInRequests().Any(r =>
                    ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                    ((string)r["body"] ?? "").Contains(text) && ((string)r["body"] ?? "").Contains("Notified Org"));
                // The sender first works through the events that earlier tests left on the API's queue.
                var deadline = DateTime.UtcNow.AddSeconds(480);
                while (DateTime.UtcNow < deadline && !mailed())
                    await Task.Delay(500);

                string log = sender.Output;
                Assert.True(mailed(), "no gateway mail with the suggestion; sender output:\n" +
                    (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
            }
        }

        /// <summary>
        /// A support request of an organisation's owner (POST Organisations/{orgId}/EmailSupport) is queued as
        /// SUPPORT_EMAIL_NOTIFICATION; the running sender (004) mails it, on its template, to product support through the
        /// gateway stand-in.
        /// </summary>
        [Fact]
        public async Task SupportRequestIsMailedThroughTheGateway()
        {
            var s = OrgSetupSession.Create("Notifications");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            string text = "The export hangs " + Guid.NewGuid().ToString("N");
            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                var sent = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/EmailSupport", (Func<HttpContent>)(() =>
                    new MultipartFormDataContent { { new StringContent(text), "Description" }, { new StringContent("High"), "Severity" } }), s.Token);
                Assert.True((string)sent.Body?["Status"] == "Success", "POST EmailSupport: " + TestEnv.Show(sent));

                Func<bool> mailed = () => TestEnv.StandInRequests().Any(r => ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                    ((string)r["body"] ?? "").Contains(text) && ((string)r["body"] ?? "").Contains("support request (High)"));
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && !mailed();) await Task.Delay(500);
                Assert.True(mailed(), "no gateway mail with the support request; sender output:\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }
        }

        static bool SentToGateway(string mobileNumber, string otp)
        {
            return TestEnv.StandInRequests().Any(r =>
                ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                ((string)r["body"] ?? "").Contains(mobileNumber) && ((string)r["body"] ?? "").Contains(otp));
        }
    }
}
