/*
 * Tests the organisation notification routes against the running API: an owner's notification is
 * created, listed, read, counted and deleted, and an immediate notification is then left to the
 * started sender. Most checks read JSON fields by path; one check reads the user_notifications
 * table directly.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NotificationsTests
    {
        // The owner of a licensed organisation schedules a notification to its members (one without a description, or with
        // a file of no allowed type, is refused): it is listed among the organisation's notifications and among the user's
        // unread ones; marked read, the user's unread count drops to none and the notification's views count rises to one;
        // an unknown delivery cannot be marked read; deleted, the notification is no longer listed.
        [Fact]
        public async Task NotificationIsListedMarkedReadAndCounted()
        {
            // Create("Notifications") makes sure that module is known, so the owner's role holds
            // rights on it.
            var s = OrgSetupSession.Create("Notifications");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO packages (name) VALUES ('Notifications " + s.OrgId + "'); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", LAST_INSERT_ID(), UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1)", db).ExecuteNonQuery();
            // A form factory for a push notification scheduled one day ahead. The scheduled time
            // is written in the round-trip "o" (ISO 8601) format.
            Func<string, Func<HttpContent>> form = description => () => new MultipartFormDataContent
            {
                { new StringContent(description), "Description" }, { new StringContent("push_notification"), "PortalNotificationType" },
                { new StringContent("Scheduled"), "NotificationDeliverType" }, { new StringContent(DateTime.UtcNow.AddDays(1).ToString("o")), "ScheduledTime" }
            };
            // The unread query asks only for the first page of ten entries.
            string create = "Organisations/" + s.OrgId + "/Notifications", unread = "Users/" + s.UserId + "/Notifications?IsRead=false&PageNumber=1&PageLimit=10";

            // An empty description is rejected with a 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, create, form(""), s.Token)).Status);
            // A file of no allowed type (here one without an extension) is refused.
            Func<HttpContent> untyped = () => { var c = (MultipartFormDataContent)form("Site map")(); c.Add(new StringContent("2"), "FileType"); c.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "File", "sitemap"); return c; };
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, create, untyped, s.Token)).Status);
            var created = await TestEnv.CallApi(HttpMethod.Post, create, form("Evacuation drill at noon"), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Notifications: " + TestEnv.Show(created));
            long id = (long)created.Body["Data"]["Notification"]["Id"];
            // Returns this notification's entry from the first page of ten, or null when it is not
            // there; the deletion check relies on that null.
            Func<Task<JToken>> listed = async () => (await TestEnv.CallApi(HttpMethod.Post, "Notifications", new { OrgId = new[] { s.OrgId }, PageNumber = 1, PageLimit = 10 }, s.Token))
                .Body["Data"]["Notifications"].FirstOrDefault(n => (long)n["Id"] == id);
            Assert.Equal(0, (int)(await listed())["NoOfViews"]);

            var before = await TestEnv.CallApi(HttpMethod.Get, unread, null, s.Token);
            // Exactly one unread entry is expected for this user.
            Assert.True((int?)before.Body?["Data"]?["TotalNumberOfRecords"] == 1, "GET Users/{id}/Notifications: " + TestEnv.Show(before));
            // The delivery id identifies the user's copy of the notification and is different from
            // the notification's own id; it is what the PUT marks as read.
            long delivery = (long)before.Body["Data"]["UserNotifications"][0]["UserNotificationId"];
            var read = await TestEnv.CallApi(HttpMethod.Put, "Users/" + s.UserId + "/Notifications/" + delivery, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "PUT Users/{id}/Notifications/{id}: " + TestEnv.Show(read));
            Assert.Equal(0, (int)(await TestEnv.CallApi(HttpMethod.Get, unread, null, s.Token)).Body["Data"]["TotalNumberOfRecords"]);
            Assert.Equal(1, (int)(await listed())["NoOfViews"]);
            // A delivery id 100000 above the real one is used as one that does not exist, and is
            // refused with a 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Put, "Users/" + s.UserId + "/Notifications/" + (delivery + 100000), null, s.Token)).Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "Notifications/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Notifications: " + TestEnv.Show(deleted));
            Assert.Null(await listed());

            // Sent now to no one named, it is pushed by the running sender (004) to the devices of the organisation's users.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO user_devices (user_id, owner_id, device_type, end_point, status, created) VALUES (" + s.UserId + ", " + s.UserId + ", 0, 'arn:aws:sns:us-west-2:123456789012:endpoint/GCM/app/" + s.UserId + "', 1, UTC_TIMESTAMP())", db).ExecuteNonQuery();
            // The device row added above gives the owner an endpoint to which the sender can push.
            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                // Without a delivery type or scheduled time, this notification is sent right away.
                var now = await TestEnv.CallApi(HttpMethod.Post, create, (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent("Leave the building"), "Description" }, { new StringContent("push_notification"), "PortalNotificationType" } }), s.Token);
                string sent = "SELECT COUNT(*) FROM user_notifications WHERE notification_status = 3 AND receiver_id = " + s.UserId + " AND notification_id = " + (long?)now.Body?["Data"]?["Notification"]?["Id"];
                // Counts the owner's deliveries of that notification with status 3 and expects
                // exactly one.
                Func<bool> pushed = () => { using (var db = TestEnv.OpenDb()) return Convert.ToInt32(new MySqlCommand(sent, db).ExecuteScalar()) == 1; };
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && !pushed();) await Task.Delay(500);
                Assert.True(pushed(), "immediate notification not pushed: " + TestEnv.Show(now) + "\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }
        }
    }
}
