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
            string uid = "TKT/" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int incidentId, assigneeId;
            using (var db = TestEnv.OpenDb())
            {
                Func<string, int> insert = sql => Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                int timezoneId = insert("INSERT INTO timezones (timezone_code) VALUES ('Asia/Kolkata')");
                int orgId = insert($"INSERT INTO organisations (organisation_name, sub_domain, status, timezone_id) VALUES ('Ticket Org', 'ticket-org', 1, {timezoneId})");
                insert($"INSERT INTO organisation_preferences (org_id, page_flags) VALUES ({orgId}, '[]')");
                int siteId = insert($"INSERT INTO incident_locations (location_name, organisation_id, status) VALUES ('Yard', {orgId}, 1)");
                int ownerId = insert("INSERT INTO users (display_name, email, status) VALUES ('Omar Owner', 'omar@ticket.test', 1)");
                assigneeId = insert("INSERT INTO users (display_name, email, status) VALUES ('Asha Assignee', 'asha@ticket.test', 1)");
                var incident = new MySqlCommand($@"INSERT INTO incidents (incident_uid, organisation_id, location_id, owner_id, assigned_to, created, modified, latitude, longitude, status)
                    VALUES (@uid, {orgId}, {siteId}, {ownerId}, {assigneeId}, NOW(), NOW(), 12.97, 77.59, 1); SELECT LAST_INSERT_ID();", db);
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

                    string reportName = "Ticket_" + uid.Replace("/", "_") + ".pdf";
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
    }
}
