/*
 * Tests that drive the running notification sender end to end: each test starts the sender
 * program, gets events onto its queue either by publishing straight to NSQ or by calling an API
 * route that queues them, then polls the requests TestEnv.StandInRequests returns until a matching
 * /notifications request appears or a deadline passes. Tests that publish directly point
 * NSQ_SPOOL_DIR at a folder of their own before starting the sender, and restore the old value in
 * a finally block. A failed assertion carries the last 3000 characters of the sender's output.
 */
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
            // The relative path is used twice: to start the program and, with ".config" appended,
            // to read the topic it listens on.
            const string exe = "out/notif/IncidentReporter.NotificationSender.exe";
            // Takes the value of the first add element whose key is OTP_NOTIFICATIONS_TOPIC_NAME;
            // First throws if the config has none, so the test fails before anything is published.
            string topic = XDocument.Load(Path.Combine(TestEnv.Root, exe + ".config")).Descendants("add")
                .First(a => (string)a.Attribute("key") == "OTP_NOTIFICATIONS_TOPIC_NAME").Attribute("value").Value;
            // The last seven digits of the current tick count, zero-padded, make the number differ
            // per run, so a request left by an earlier run cannot satisfy the check; ticks ending
            // in 0001234 give "+15550001234".
            string mobileNumber = "+1555" + (DateTime.UtcNow.Ticks % 10000000).ToString("D7");
            // Dividing by 7 before taking six digits keeps the OTP from simply repeating the phone
            // number's digits; a tick count of 70 gives 10, padded to "000010".
            string otp = (DateTime.UtcNow.Ticks / 7 % 1000000).ToString("D6");

            // A queue folder of this test's own (the sender started below inherits it), so no other sender on the
            // machine takes the message.
            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test"));
            try
            {
            // The sender is started only after the spool variable is set, so that it inherits the
            // variable; disposing it at the end of the block ends the run.
            using (var sender = TestEnv.StartProgram(exe))
            {
                // Publishes to the nsqd listening on local port 4150. The message is a JSON object
                // with EventName and a list of Key/Value pairs in EventArgs.
                var producer = new NsqSharp.Producer("127.0.0.1:4150");
                producer.Publish(topic, JsonConvert.SerializeObject(new
                {
                    EventName = "SEND_OTP",
                    EventArgs = new[] { new { Key = "MobileNumber", Value = mobileNumber }, new { Key = "OTP", Value = otp } },
                }));
                // Stopping the producer before polling ends its connection once the single publish
                // has been made.
                producer.Stop();

                // Polls every half second for up to 90 seconds. It leaves the loop early as soon
                // as a matching request is found.
                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline && !SentToGateway(mobileNumber, otp))
                    Thread.Sleep(500);

                // The output is read once the loop has ended, so the failure message shows what
                // the sender logged while it waited.
                string log = sender.Output;
                Assert.True(SentToGateway(mobileNumber, otp), "no gateway request with the OTP; sender output:\n" +
                    (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
            }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        /// <summary>
        /// A suggestion that a member of the organisation sends to the API (POST Organisations/{orgId}/Suggestions) is
        /// queued as SUGGESTION_REQUEST; the running sender (004, on the API's queue folder) mails it through the gateway stand-in.
        /// </summary>
        [Fact]
        public async Task SuggestionFromTheApiIsMailedThroughTheGateway()
        {
            // SignUp, rather than Create, fixes the organisation name, which the mail body must
            // contain (checked in the predicate below).
            var member = OrgSetupSession.SignUp("Notified Org");
            int orgId = member.OrgId;
            string text = "Paint the stairs " + Guid.NewGuid().ToString("N");

            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                // The suggestion is sent as the signed-in owner; its unique text is what
                // identifies the resulting mail among the recorded requests.
                var sent = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions",
                    new { Name = "Ann", PhoneNumber = "+15550002", Suggestion = text }, member.Token);
                Assert.True(sent.Status == 200 && (string)sent.Body["Status"] == "Success", "POST Suggestions: " + TestEnv.Show(sent));

                // Matches a /notifications request whose body carries both the suggestion text and
                // the organisation name.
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
        /// gateway stand-in, with the two files the request carried (which the API keeps in its site folder) attached.
        /// </summary>
        [Fact]
        public async Task SupportRequestIsMailedThroughTheGateway()
        {
            // Create("Notifications") makes sure that module is known before sign-up, so the
            // owner's Admin role holds rights on it.
            var s = OrgSetupSession.Create("Notifications");
            // Gives the organisation an invoice whose period runs from yesterday to 30 days ahead,
            // so it covers today.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            string text = "The export hangs " + Guid.NewGuid().ToString("N");
            // Both files embed the unique text, and their UTF-8 bytes are kept so the check below
            // can look for each one's base64 form in the mail.
            var files = new[] { "%PDF-1.4 screen " + text, "log line " + text }.Select(f => System.Text.Encoding.UTF8.GetBytes(f)).ToArray();
            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                // Sent as multipart form data with a description, a severity of High and two named
                // file parts; the form is built inside a factory each time it is needed.
                var sent = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/EmailSupport", (Func<HttpContent>)(() =>
                    new MultipartFormDataContent { { new StringContent(text), "Description" }, { new StringContent("High"), "Severity" },
                    { new ByteArrayContent(files[0]), "file1", "screen.pdf" }, { new ByteArrayContent(files[1]), "file2", "log.txt" } }), s.Token);
                Assert.True((string)sent.Body?["Status"] == "Success", "POST EmailSupport: " + TestEnv.Show(sent));

                // A mail matches only if it holds the description, the severity phrase and the
                // base64 of every sent file; r["body"] is null-checked by the earlier conditions
                // before the cast in All.
                Func<bool> mailed = () => TestEnv.StandInRequests().Any(r => ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                    ((string)r["body"] ?? "").Contains(text) && ((string)r["body"] ?? "").Contains("support request (High)") &&
                    files.All(f => ((string)r["body"]).Contains(Convert.ToBase64String(f))));
                // Same half-second polling, with up to 480 seconds allowed.
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && !mailed();) await Task.Delay(500);
                // Math.Max keeps the Substring start at zero when the output is shorter than 3000
                // characters.
                Assert.True(mailed(), "no gateway mail with the support request; sender output:\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }
        }

        /// <summary>
        /// Events that the API publishes (HIRA_APPROVAL_INVITATION_NOTIFICATION, NOTIFICATION_FOR_PSSR_ASSIGNMENT,
        /// NOTIFICATION_FOR_SAFETY_KAIZEN_VALIDATED, PASSWORD_RESET, BULK_EXPORT_READY,
        /// INCIDENT_INVESTIGATION_INPROGRESS_NOTIFICATION of an incident-management record, which no route makes on its
        /// own), with the arguments their publishers add, each reach their Notifier method and end in a mail whose
        /// template's placeholders are all filled; the PSSR and safety kaizen mails link to their record (one portal
        /// base, then the organisation and the record).
        /// </summary>
        [Fact]
        public void PublishedEventsAreMailedWithTheirTemplatesFilled()
        {
            var org = OrgSetupSession.Create();
            string email, tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            object incident;
            using (var db = TestEnv.OpenDb())
            {
                // The owner's email goes into the PASSWORD_RESET arguments.
                email = (string)new MySqlCommand("SELECT email FROM users WHERE id = " + org.UserId, db).ExecuteScalar();
                // The incident row is inserted directly, and the value of ExecuteScalar is passed
                // on unchanged as IncidentId. Its uid IM-tag is the mark expected in the mail, so
                // the sender has to read that uid from the row.
                incident = new MySqlCommand("INSERT INTO incident_management_incidents (organisation_id, site_id, uid, incident_date_time, status) VALUES ("
                    + org.OrgId + ", " + org.SiteA + ", 'IM-" + tag + "', UTC_TIMESTAMP(), 1); SELECT LAST_INSERT_ID()", db).ExecuteScalar();
            }
            // Recipient lists are passed as a JSON array text, e.g. "[42]" for user 42.
            string users = "[" + org.UserId + "]";
            // Each entry pairs an event name with a mark unique to this run that its mail must
            // contain. Args is a flat list that alternates keys and values.
            var events = new[]
            {
                new { Name = "HIRA_APPROVAL_INVITATION_NOTIFICATION", Mark = "HIRA-" + tag, Args = new object[] { "UserIds", users, "CreatorName", "Ann", "HiraId", "1", "HiraUid", "HIRA-" + tag, "SiteName", "North", "OrganisationName", "Org", "OrgId", org.OrgId, "InitiatedById", org.UserId } },
                new { Name = "NOTIFICATION_FOR_PSSR_ASSIGNMENT", Mark = "PSSR-" + tag, Args = new object[] { "UserIds", users, "PssrId", 1, "PssrUid", "PSSR-" + tag, "OrganisationName", "Org", "SiteName", "North", "CreatedByUserName", "Ann", "OrgId", org.OrgId } },
                new { Name = "NOTIFICATION_FOR_SAFETY_KAIZEN_VALIDATED", Mark = "SK-" + tag, Args = new object[] { "SafetyKaizenId", "7", "RecipientIds", users, "SiteName", "North", "SafetyKaizenUid", "SK-" + tag, "OrgId", org.OrgId, "OrganisationName", "Org", "CreatedByName", "Ann", "Status", "Validated", "Comment", "Fine" } },
                new { Name = "PASSWORD_RESET", Mark = "Pw" + tag, Args = new object[] { "DisplayName", "Ann", "Password", "Pw" + tag, "Email", email, "OrganisationId", org.OrgId } },
                new { Name = "INCIDENT_INVESTIGATION_INPROGRESS_NOTIFICATION", Mark = "IM-" + tag, Args = new object[] { "UserId", org.UserId, "IncidentId", incident, "OrgId", org.OrgId, "PreviousApproverName", "Ann" } },
                new { Name = "BULK_EXPORT_READY", Mark = "export-" + tag, Args = new object[] { "UserId", org.UserId, "DownloadLink", "http://127.0.0.1/export-" + tag } },
            };

            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            // A spool folder separate from the OTP and contract tests, so these events are not
            // picked up by another sender.
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-dispatch"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    foreach (var e in events)
                        producer.Publish("notifications", JsonConvert.SerializeObject(new
                        {
                            EventName = e.Name,
                            EventArgs = Enumerable.Range(0, e.Args.Length / 2).Select(i => new { Key = (string)e.Args[2 * i], Value = e.Args[2 * i + 1] }),
                        }));
                    producer.Stop();

                    // An event counts as unsent until some recorded body contains its mark and
                    // contains no leftover placeholder such as {SiteName}. The recorded requests
                    // are read again for each event on every call.
                    Func<string[]> unsent = () => events.Where(e => !TestEnv.StandInRequests().Select(r => (string)r["body"] ?? "")
                        .Any(body => body.Contains(e.Mark) && !System.Text.RegularExpressions.Regex.IsMatch(body, @"\{[A-Za-z_]+\}"))).Select(e => e.Name).ToArray();
                    // Waits up to 120 seconds for all six events.
                    var deadline = DateTime.UtcNow.AddSeconds(120);
                    while (DateTime.UtcNow < deadline && unsent().Any())
                        Thread.Sleep(500);

                    string log = sender.Output;
                    // On failure, lists by name every event whose mail is still missing or
                    // unfilled.
                    Assert.True(!unsent().Any(), "not mailed filled: " + string.Join(", ", unsent()) + "; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                    string mails = string.Join("\n", TestEnv.StandInRequests().Select(r => (string)r["body"] ?? ""));
                    // Joining the bodies with newlines means ".*" cannot cross from one body to
                    // the next, since "." does not match a newline. The PSSR link must therefore
                    // follow its mark in the same body and end with the organisation id and PssrId
                    // 1.
                    Assert.Matches("PSSR-" + tag + ";.*; Link: http://[^/;]+/pssr/" + org.OrgId + "/1;", mails);
                    // Same check for the safety kaizen mail, whose link ends with the organisation
                    // id and the SafetyKaizenId of 7.
                    Assert.Matches("SK-" + tag + ";.*; Safety Kaizen Link: http://[^/;]+/safety-kaizen/" + org.OrgId + "/7;", mails);
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        /// <summary>
        /// A contract-expiry event (CONTARACT_EXPIRY_NOTIFICATION, as the 002 reminder job publishes it) whose first contractor
        /// has no company link (so the details lookup finds no one) still reaches the second contractor's WhatsApp, and the
        /// sender (004) keeps running.
        /// </summary>
        [Fact]
        public void ContractExpiryGoesOnPastAContractorWithoutACompany()
        {
            // "7700" plus six digits of the tick count gives a per-run number, for example
            // 7700004321.
            string whatsAppNumber = "7700" + (DateTime.UtcNow.Ticks % 1000000).ToString("D6");
            int orgId, unlinked, linked;
            using (var db = TestEnv.OpenDb())
            {
                // Runs the insert and reads LAST_INSERT_ID on the same connection, so each call
                // returns the id of the row it just added.
                Func<string, int> insert = sql => Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                orgId = insert("INSERT INTO organisations (organisation_name, sub_domain, status) VALUES ('Contract Org', 'contract-org', 1)");
                int company = insert($"INSERT INTO ptw_companies (company_name, organisation_id, status, is_active) VALUES ('Crane Hire', {orgId}, 1, 1)");
                // This contractor has no user_companies row, so a company lookup for them finds
                // nothing.
                unlinked = insert("INSERT INTO users (first_name, last_name, status) VALUES ('Una', 'Unlinked', 1)");
                linked = insert($"INSERT INTO users (first_name, last_name, country_code, whatsapp_number, status) VALUES ('Carl', 'Contractor', '+44', '{whatsAppNumber}', 1)");
                // Only the second contractor is linked to the company, with country code +44.
                insert($"INSERT INTO user_companies (user_id, organisation_id, ptw_company_id) VALUES ({linked}, {orgId}, {company})");
                foreach (int user in new[] { unlinked, linked })
                    insert($"INSERT INTO user_organisation (user_id, organisation_id, user_type, status, is_active) VALUES ({user}, {orgId}, 'Contractor', 1, 1)");
            }
            DateTime expires = DateTime.UtcNow.Date.AddDays(7);
            // Both contracts expire seven days from today and started a year before that; UserType
            // is 2 for each.
            var contracts = new[] { unlinked, linked }.Select(u => new { UserId = u, OrganisationId = orgId, UserType = 2, ContractStartedOn = expires.AddYears(-1), ContractExpiresOn = expires });

            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-contract"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    // The whole contract list travels as one JSON string in a single
                    // ContractExpiryNotification argument, so it is serialised twice.
                    producer.Publish("notifications", JsonConvert.SerializeObject(new
                    {
                        EventName = "CONTARACT_EXPIRY_NOTIFICATION",
                        EventArgs = new[] { new { Key = "ContractExpiryNotification", Value = JsonConvert.SerializeObject(contracts) } },
                    }));
                    producer.Stop();

                    Func<bool> sent = () => TestEnv.StandInRequests().Any(r =>
                        ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                        ((string)r["body"] ?? "").Contains("contractor_reminder_template") && ((string)r["body"] ?? "").Contains("44" + whatsAppNumber));
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    // The wait also ends as soon as the sender process exits, since nothing more
                    // can arrive then.
                    while (DateTime.UtcNow < deadline && !sent() && !sender.Process.HasExited)
                        Thread.Sleep(500);

                    string log = sender.Output;
                    // Passes only if the reminder went out and the sender was still running when
                    // checked.
                    Assert.True(sent() && !sender.Process.HasExited, "no contractor reminder to the second contractor, or the sender exited; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        /// <summary>
        /// Polling check for the OTP test: a /notifications request whose body holds both the phone
        /// number and the OTP.
        /// </summary>
        static bool SentToGateway(string mobileNumber, string otp)
        {
            return TestEnv.StandInRequests().Any(r =>
                ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                ((string)r["body"] ?? "").Contains(mobileNumber) && ((string)r["body"] ?? "").Contains(otp));
        }
    }
}
