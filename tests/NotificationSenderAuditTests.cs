/*
 * Writes an organisation, a site, an audit type, two users, and an audit with its auditor, lead
 * and score rows straight to MySQL. It then starts the built NotificationSender program and
 * publishes one AUDIT_CREATION_NOTIFICATION_SUBMIT message to the notifications topic on a local
 * NSQ daemon. Next it polls the requests returned by TestEnv.StandInRequests for up to 90 seconds,
 * until a mail body for each address carries the report file name, the percentage and the lead's
 * name. NSQ_SPOOL_DIR is pointed at a test folder for the run and restored in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NotificationSenderAuditTests
    {
        /// <summary>
        /// A submitted audit (AUDIT_CREATION_NOTIFICATION_SUBMIT) is taken by the running sender (004): its auditor and
        /// lead are mailed through the gateway stand-in with the audit's score and its Excel report attached.
        /// </summary>
        [Fact]
        public void SubmittedAuditIsMailedWithItsReport()
        {
            // A random six-character suffix keeps the uid distinct between runs; its '/' becomes
            // '_' in the report's file name.
            string uid = "AU/" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int orgId, auditId, auditorId, leadId;
            using (var db = TestEnv.OpenDb())
            {
                Func<string, int> insert = sql => Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // The organisation's timezone is linked through a timezones row found by its code.
                int timezoneId = insert("INSERT INTO timezones (timezone_code) VALUES ('Asia/Kolkata')");
                orgId = insert($"INSERT INTO organisations (organisation_name, sub_domain, status, timezone_id) VALUES ('Audited Org', 'audited-org', 1, {timezoneId})");
                int siteId = insert($"INSERT INTO incident_locations (location_name, organisation_id, status) VALUES ('Boiler house', {orgId}, 1)");
                int typeId = insert($"INSERT INTO audit_types (name, organisation_id, status) VALUES ('Fire safety', {orgId}, 1)");
                auditorId = insert("INSERT INTO users (display_name, email, status) VALUES ('Ada Auditor', 'ada@audit.test', 1)");
                leadId = insert("INSERT INTO users (display_name, email, status) VALUES ('Lee Lead', 'lee@audit.test', 1)");
                insert($"INSERT INTO user_organisation (user_id, organisation_id, status, is_active) VALUES ({auditorId}, {orgId}, 1, 1), ({leadId}, {orgId}, 1, 1)");
                // The uid goes in as a parameter; the other values are integers from earlier
                // inserts.
                var audit = new MySqlCommand($@"INSERT INTO audits (uid, organisation_id, site_id, audit_type_id, status_id, name, start_date, end_date, created_on, created_by, status)
                    VALUES (@uid, {orgId}, {siteId}, {typeId}, 3, 'Quarterly fire audit', NOW(), NOW(), NOW(), {auditorId}, 1); SELECT LAST_INSERT_ID();", db);
                audit.Parameters.AddWithValue("@uid", uid);
                auditId = Convert.ToInt32(audit.ExecuteScalar());
                insert($"INSERT INTO audit_auditors (audit_id, user_id) VALUES ({auditId}, {auditorId})");
                insert($"INSERT INTO audit_leads (audit_id, user_id) VALUES ({auditId}, {leadId})");
                // Braces are doubled for the interpolated string. The score section's Total
                // Obtained Marks % value of 80 is what the mail must show as 80%.
                insert($@"INSERT INTO audit_checks (audit_id, checks) VALUES ({auditId}, '{{""Sections"":[{{""SectionId"":1,""SectionName"":""Total Marks"",""Checks"":[{{""Check"":""Total Max.Marks"",""Value"":10}},{{""Check"":""Total Obtained Marks"",""Value"":8}},{{""Check"":""Total Obtained Marks %"",""Value"":80}}]}}]}}')");
            }

            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            // The variable is changed before StartProgram runs; the earlier value, even null, is
            // put back in finally.
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-audit"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    // EventArgs is a list of Key/Value pairs with string values; AuditorsUserIds
                    // carries JSON array text such as "[12]".
                    producer.Publish("notifications", JsonConvert.SerializeObject(new
                    {
                        EventName = "AUDIT_CREATION_NOTIFICATION_SUBMIT",
                        EventArgs = new[] { new { Key = "AuditorsUserIds", Value = "[" + auditorId + "]" }, new { Key = "AuditId", Value = auditId.ToString() }, new { Key = "OrgId", Value = orgId.ToString() } },
                    }));
                    // Stop closes the producer once the single message has been published.
                    producer.Stop();

                    // For example, uid AU/1a2b3c gives Audit_AU_1a2b3c.xlsx.
                    string reportName = "Audit_" + uid.Replace("/", "_") + ".xlsx";
                    // A mail counts when one recorded body holds the report name, the address in
                    // quotes, 80% and the lead's display name; a missing body is read as empty.
                    Func<string, bool> mailed = to => TestEnv.StandInRequests().Select(r => (string)r["body"] ?? "").Any(body =>
                        body.Contains(reportName) && body.Contains("\"" + to + "\"") && body.Contains("80%") && body.Contains("Lee Lead"));
                    // The loop polls every half second for up to 90 seconds and stops early once
                    // both addresses are matched.
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline && !(mailed("ada@audit.test") && mailed("lee@audit.test")))
                        Thread.Sleep(500);

                    string log = sender.Output;
                    // On failure, only the last 3000 characters of the sender's output are shown.
                    Assert.True(mailed("ada@audit.test") && mailed("lee@audit.test"), "no audit mail with the report to the auditor and the lead; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }
    }
}
