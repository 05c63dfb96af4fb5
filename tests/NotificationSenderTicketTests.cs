/*
 * Checks that the notification sender mails ticket notices with a PDF report attached. Each test
 * builds its own organisation, timezone, site, users and incident rows in MySQL. It starts the
 * sender on its own spool folder and publishes one event carrying only ids. It then polls the
 * gateway requests for a body holding the report file name, the recipient's quoted address and the
 * ticket UID. The second test also requires that the sender still be running after it handles an
 * organisation that has no preferences row.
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
    public class NotificationSenderTicketTests
    {
        /// <summary>
        /// A ticket assigned to a user (ASSIGNED_TO_NOTIFICATION, as the API queues it) is taken by the running sender
        /// (004): the assignee is mailed through the gateway stand-in with the ticket's PDF report attached.
        /// </summary>
        [Fact]
        public void AssignedTicketIsMailedWithItsReport()
        {
            // The UID contains a slash, which the expected report name replaces with an
            // underscore.
            string uid = "TKT/" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int incidentId, assigneeId;
            using (var db = TestEnv.OpenDb())
            {
                // Each statement has SELECT LAST_INSERT_ID() appended, so insert returns the id of
                // the row it created.
                Func<string, int> insert = sql => Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                int timezoneId = insert("INSERT INTO timezones (timezone_code) VALUES ('Asia/Kolkata')");
                int orgId = insert($"INSERT INTO organisations (organisation_name, sub_domain, status, timezone_id) VALUES ('Ticket Org', 'ticket-org', 1, {timezoneId})");
                // This organisation gets a preferences row with an empty JSON array of page flags;
                // the closure test below leaves that row out.
                insert($"INSERT INTO organisation_preferences (org_id, page_flags) VALUES ({orgId}, '[]')");
                int siteId = insert($"INSERT INTO incident_locations (location_name, organisation_id, status) VALUES ('Yard', {orgId}, 1)");
                int ownerId = insert("INSERT INTO users (display_name, email, status) VALUES ('Omar Owner', 'omar@ticket.test', 1)");
                assigneeId = insert("INSERT INTO users (display_name, email, status) VALUES ('Asha Assignee', 'asha@ticket.test', 1)");
                // The incident is assigned to the assignee here as well as in the event, and its
                // owner is a different user.
                var incident = new MySqlCommand($@"INSERT INTO incidents (incident_uid, organisation_id, location_id, owner_id, assigned_to, created, modified, latitude, longitude, status)
                    VALUES (@uid, {orgId}, {siteId}, {ownerId}, {assigneeId}, NOW(), NOW(), 12.97, 77.59, 1); SELECT LAST_INSERT_ID();", db);
                // The UID is bound as a parameter, while the numeric ids are interpolated straight
                // into the SQL.
                incident.Parameters.AddWithValue("@uid", uid);
                incidentId = Convert.ToInt32(incident.ExecuteScalar());
            }

            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-ticket"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    producer.Publish("notifications", JsonConvert.SerializeObject(new
                    {
                        EventName = "ASSIGNED_TO_NOTIFICATION",
                        EventArgs = new[] { new { Key = "AssignedIncidentID", Value = incidentId }, new { Key = "AssignedToID", Value = assigneeId } },
                    }));
                    producer.Stop();

                    // For example, "TKT/ab12cd" gives "Ticket_TKT_ab12cd.pdf".
                    string reportName = "Ticket_" + uid.Replace("/", "_") + ".pdf";
                    // The address is matched with its surrounding quotes, so only a whole JSON
                    // string value counts.
                    Func<bool> mailed = () => TestEnv.StandInRequests().Select(r => (string)r["body"] ?? "").Any(body =>
                        body.Contains(reportName) && body.Contains("\"asha@ticket.test\"") && body.Contains(uid));
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline && !mailed())
                        Thread.Sleep(500);

                    string log = sender.Output;
                    Assert.True(mailed(), "no ticket mail with the report to the assignee; sender output:\n" +
                        (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        /// <summary>
        /// An organisation without a preferences row (as a new one has) still gets the closure-validation notice
        /// (INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_1, as the API queues it): the validator is mailed, and the sender keeps running.
        /// </summary>
        [Fact]
        public void ClosureValidationIsMailedForOrganisationWithoutPreferences()
        {
            string uid = "TKT/" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int incidentId, closerId;
            using (var db = TestEnv.OpenDb())
            {
                Func<string, int> insert = sql => Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // MIN over no matching rows returns NULL, which ExecuteScalar gives as DBNull, so
                // an existing Tickets module is reused and one is inserted only if none exists.
                object tickets = new MySqlCommand("SELECT MIN(id) FROM mimeto_modules WHERE name = 'Tickets'", db).ExecuteScalar();
                int ticketsModuleId = tickets is DBNull ? insert("INSERT INTO mimeto_modules (name, status) VALUES ('Tickets', 1)") : Convert.ToInt32(tickets);
                int timezoneId = insert("INSERT INTO timezones (timezone_code) VALUES ('Asia/Kolkata')");
                int orgId = insert($"INSERT INTO organisations (organisation_name, sub_domain, status, timezone_id) VALUES ('Closure Org', 'closure-org', 1, {timezoneId})");
                int siteId = insert($"INSERT INTO incident_locations (location_name, organisation_id, status) VALUES ('Yard', {orgId}, 1)");
                closerId = insert("INSERT INTO users (display_name, email, status) VALUES ('Colin Closer', 'colin@closure.test', 1)");
                int validatorId = insert("INSERT INTO users (display_name, email, status) VALUES ('Vera Validator', 'vera@closure.test', 1)");
                // The validator appears nowhere in the event, so these rows are the only path to
                // her: a role, her membership and role in the organisation, her link to the site,
                // and a Tickets preference at 'Published' that informs that role.
                int roleId = insert("INSERT INTO mimeto_roles (name, status) VALUES ('Site EHS Officer', 1)");
                insert($"INSERT INTO user_organisation (user_id, organisation_id, status, is_active) VALUES ({validatorId}, {orgId}, 1, 1)");
                insert($"INSERT INTO user_mimeto_role (mimeto_role_id, org_id, user_id) VALUES ({roleId}, {orgId}, {validatorId})");
                insert($"INSERT INTO incident_sites (incident_location_id, user_id) VALUES ({siteId}, {validatorId})");
                insert($@"INSERT INTO module_assigned_to_preferences (organisation_id, mimeto_module_id, status_name, inform_to_mimeto_role_id, status)
                    VALUES ({orgId}, {ticketsModuleId}, 'Published', {roleId}, 1)");
                // This incident has no assigned_to, and its owner is the closer whose id the event
                // carries.
                var incident = new MySqlCommand($@"INSERT INTO incidents (incident_uid, organisation_id, location_id, owner_id, created, modified, latitude, longitude, status)
                    VALUES (@uid, {orgId}, {siteId}, {closerId}, NOW(), NOW(), 12.97, 77.59, 1); SELECT LAST_INSERT_ID();", db);
                incident.Parameters.AddWithValue("@uid", uid);
                incidentId = Convert.ToInt32(incident.ExecuteScalar());
            }

            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test-closure"));
            try
            {
                using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                {
                    var producer = new NsqSharp.Producer("127.0.0.1:4150");
                    producer.Publish("notifications", JsonConvert.SerializeObject(new
                    {
                        EventName = "INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_1",
                        EventArgs = new[] { new { Key = "IncidentId", Value = incidentId }, new { Key = "ClosedById", Value = closerId } },
                    }));
                    producer.Stop();

                    // The closure notice expects a SafetyAlert report, for example
                    // "SafetyAlert_TKT_ab12cd.pdf".
                    string reportName = "SafetyAlert_" + uid.Replace("/", "_") + ".pdf";
                    Func<bool> mailed = () => TestEnv.StandInRequests().Select(r => (string)r["body"] ?? "").Any(body =>
                        body.Contains(reportName) && body.Contains("\"vera@closure.test\"") && body.Contains(uid));
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    // The loop also ends early if the sender exits, so a crash fails fast.
                    while (DateTime.UtcNow < deadline && !mailed() && !sender.Process.HasExited)
                        Thread.Sleep(500);
                    // The extra two seconds give the sender time to exit if it fails after
                    // sending, so the HasExited check below can catch it.
                    Thread.Sleep(2000);

                    string log = sender.Output;
                    // The output is cut to its last 3000 characters once and then used in both
                    // assertions.
                    log = log.Length > 3000 ? log.Substring(log.Length - 3000) : log;
                    Assert.True(mailed(), "no closure-validation mail to the validator; sender output:\n" + log);
                    // This is checked separately from the mail, so the failure message shows which
                    // of the two expectations failed.
                    Assert.False(sender.Process.HasExited, "the sender stopped after the closure-validation notice; sender output:\n" + log);
                }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }
    }
}
