/*
 * Checks end to end that the notification sender program turns permit-to-work events into gateway
 * requests. Each test seeds an organisation and one linked user in MySQL, points NSQ_SPOOL_DIR at
 * a folder of its own, and starts the sender, which inherits that variable. It then publishes a
 * single event on the "notifications" topic as a list of Key/Value pairs. Next it polls the
 * recorded gateway requests every half second, for up to 90 seconds, for a body that holds the
 * expected template text, recipient and permit UID. The variable is restored in a finally block,
 * and a failed assertion shows the tail of the sender's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NotificationSenderPtwTests
    {
        /// <summary>
        /// A permit's extension review (NOTIFICATION_TO_ALL_EXCEPT_REVIEWER_FOR_EXTENSION_PTW, with the keys the API's
        /// PTW extension events carry) is taken by the running sender (004) and sent to the mentioned reviewer as the
        /// PTW status WhatsApp template through the notification gateway stand-in.
        /// </summary>
        [Fact]
        public void PtwExtensionReviewIsSentAsWhatsApp()
        {
            // The number is built from the clock so each run looks for a fresh value, for example
            // ticks % 1000000 = 42 gives "000042" and so "5557000042"; only a body holding exactly
            // this number counts as sent.
            string whatsAppNumber = "5557" + (DateTime.UtcNow.Ticks % 1000000).ToString("D6");
            // The first 8 hex digits of a new GUID make the UID unique per run, so requests
            // recorded by earlier runs cannot satisfy the check below.
            string permitUid = "PTW-EXT-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int orgId, userId;
            using (var db = TestEnv.OpenDb())
            {
                // The command batches the INSERT with SELECT LAST_INSERT_ID(), so ExecuteScalar
                // returns the new row's id, which Convert.ToInt32 turns into an int.
                orgId = Convert.ToInt32(new MySqlCommand("INSERT INTO organisations (organisation_name, sub_domain, status) VALUES ('Permit Org', 'permit-org', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                var user = new MySqlCommand("INSERT INTO users (display_name, email, whatsapp_number, status) VALUES ('Rita Reviewer', 'rita@permit.test', @n, 1); SELECT LAST_INSERT_ID();", db);
                user.Parameters.AddWithValue("@n", whatsAppNumber);
                userId = Convert.ToInt32(user.ExecuteScalar());
                // The user_organisation row is active for the organisation, which ties the
                // reviewer to the OrganisationId sent in the event.
                new MySqlCommand($"INSERT INTO user_organisation (user_id, organisation_id, status, is_active) VALUES ({userId}, {orgId}, 1, 1)", db).ExecuteNonQuery();
            }

            // The current value is kept so that the finally block can put it back for whatever
            // runs after this test.
            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-ptw"));
            try
            {
                // The sender is started before anything is published, and it is disposed when the
                // using block ends.
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    // Each Value is typed object, so ints such as PtwId serialize as JSON numbers
                    // and the rest as strings; the user-id lists are JSON arrays carried inside
                    // strings, for example "[17]".
                    var args = new object[]
                    {
                        new { Key = "PtwId", Value = (object)4711 }, new { Key = "PermitToWorkUID", Value = (object)permitUid },
                        new { Key = "StringUserIds", Value = (object)("[" + userId + "]") }, new { Key = "StringPrevStateUserIds", Value = (object)"[]" },
                        new { Key = "DurationInHours", Value = (object)"4" }, new { Key = "OrganisationId", Value = (object)orgId },
                        new { Key = "JobType", Value = (object)"Hot work" }, new { Key = "StatusChangeByUserDisplayName", Value = (object)"Sam Supervisor" },
                        new { Key = "StatusChangedTime", Value = (object)"14-Dec-2026 05:00" }, new { Key = "StartDate", Value = (object)"14-Dec-2026" },
                        new { Key = "WorkLocation", Value = (object)"Boiler room" }, new { Key = "SiteName", Value = (object)"North plant" },
                        new { Key = "ModeOfNotifications", Value = (object)"" }, new { Key = "CustomStatusNames", Value = (object)"[]" },
                    };
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    producer.Publish("notifications", JsonConvert.SerializeObject(new { EventName = "NOTIFICATION_TO_ALL_EXCEPT_REVIEWER_FOR_EXTENSION_PTW", EventArgs = args }));
                    // Stop closes the producer once its one event has been published.
                    producer.Stop();

                    // The lambda is re-evaluated on every poll and requires the path to end in
                    // /notifications; a null path or body counts as empty, so such a request never
                    // matches.
                    Func<bool> sent = () => TestEnv.StandInRequests().Any(r =>
                        ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                        ((string)r["body"] ?? "").Contains("ptw_generic_status_template_v4") &&
                        ((string)r["body"] ?? "").Contains(whatsAppNumber) && ((string)r["body"] ?? "").Contains(permitUid));
                    // The loop makes up to about 180 checks, 500 ms apart; the assertion calls
                    // sent() once more, so a request that lands just after the deadline still
                    // passes.
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline && !sent())
                        Thread.Sleep(500);

                    string log = sender.Output;
                    // Only the last 3000 characters of the output are shown; for example, a
                    // 5000-character log is cut at index 2000.
                    Assert.True(sent(), "no gateway WhatsApp for the permit; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        /// <summary>
        /// A new permit's NOTIFICATION_TO_ISSUER, as the API publishes it, for an issuer with e-mail enabled but no phone
        /// number, and an organisation with no custom statuses, mails the issuer with the status named "Requested".
        /// </summary>
        [Fact]
        public void PtwIssuerWithoutPhoneGetsRequestedMail()
        {
            string email = "ivan" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@permit.test";
            string permitUid = "PTW-ISS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int orgId, userId;
            using (var db = TestEnv.OpenDb())
            {
                orgId = Convert.ToInt32(new MySqlCommand("INSERT INTO organisations (organisation_name, sub_domain, status) VALUES ('Permit Org', 'permit-org', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // No whatsapp_number column is set, so e-mail is the only channel left for this
                // issuer even though ModeOfNotifications below enables WhatsApp too.
                var user = new MySqlCommand("INSERT INTO users (display_name, email, status) VALUES ('Ivan Issuer', @e, 1); SELECT LAST_INSERT_ID();", db);
                user.Parameters.AddWithValue("@e", email);
                userId = Convert.ToInt32(user.ExecuteScalar());
                new MySqlCommand($"INSERT INTO user_organisation (user_id, organisation_id, status, is_active) VALUES ({userId}, {orgId}, 1, 1)", db).ExecuteNonQuery();
            }

            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-ptw"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    // Unlike the extension event, this one sets ModeOfNotifications to a JSON
                    // object that enables both channels, and it passes an empty CustomStatusNames
                    // array, which the check expects to yield the status name "Requested".
                    var args = new object[]
                    {
                        new { Key = "PtwId", Value = (object)4712 }, new { Key = "OrganisationId", Value = (object)orgId },
                        new { Key = "CompanyId", Value = (object)1 }, new { Key = "StringIssuerIds", Value = (object)("[" + userId + "]") },
                        new { Key = "StringReceieveAllPtwUserIds", Value = (object)"[]" }, new { Key = "PermitToWorkUID", Value = (object)permitUid },
                        new { Key = "JobType", Value = (object)"Hot work" }, new { Key = "StatusChangeByUserDisplayName", Value = (object)"Sam Supervisor" },
                        new { Key = "RequestedOnTime", Value = (object)"14-Dec-2026 05:00" }, new { Key = "SiteName", Value = (object)"North plant" },
                        new { Key = "StartDate", Value = (object)"14-Dec-2026" }, new { Key = "WorkLocation", Value = (object)"Boiler room" },
                        new { Key = "AssignedUserDisplayName", Value = (object)"" }, new { Key = "ModeOfNotifications", Value = (object)"{\"Whatsapp\":true,\"Email\":true}" },
                        new { Key = "NextStatus", Value = (object)"IssuePermitToWork" }, new { Key = "CustomStatusNames", Value = (object)"[]" },
                    };
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    producer.Publish("notifications", JsonConvert.SerializeObject(new { EventName = "NOTIFICATION_TO_ISSUER", EventArgs = args }));
                    producer.Stop();

                    // A match needs the issuer's address, the permit UID and the exact status
                    // phrase, including its trailing semicolon, to appear in one request body.
                    Func<bool> sent = () => TestEnv.StandInRequests().Any(r =>
                        ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                        ((string)r["body"] ?? "").Contains(email) && ((string)r["body"] ?? "").Contains(permitUid) &&
                        ((string)r["body"] ?? "").Contains("Status Change: Ptw status Requested;"));
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline && !sent())
                        Thread.Sleep(500);

                    string log = sender.Output;
                    Assert.True(sent(), "no gateway mail to the issuer saying Requested; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }
    }
}
