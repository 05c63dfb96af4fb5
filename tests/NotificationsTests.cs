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
        // The owner of a licensed organisation schedules a notification to its members (one without a description is
        // refused): it is listed among the organisation's notifications and among the user's unread ones; marked read,
        // the user's unread count drops to none and the notification's views count rises to one; an unknown delivery
        // cannot be marked read; deleted, the notification is no longer listed.
        [Fact]
        public async Task NotificationIsListedMarkedReadAndCounted()
        {
            var s = OrgSetupSession.Create("Notifications");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO packages (name) VALUES ('Notifications " + s.OrgId + "'); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", LAST_INSERT_ID(), UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1)", db).ExecuteNonQuery();
            Func<string, Func<HttpContent>> form = description => () => new MultipartFormDataContent
            {
                { new StringContent(description), "Description" }, { new StringContent("push_notification"), "PortalNotificationType" },
                { new StringContent("Scheduled"), "NotificationDeliverType" }, { new StringContent(DateTime.UtcNow.AddDays(1).ToString("o")), "ScheduledTime" }
            };
            string create = "Organisations/" + s.OrgId + "/Notifications", unread = "Users/" + s.UserId + "/Notifications?IsRead=false&PageNumber=1&PageLimit=10";

            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, create, form(""), s.Token)).Status);
            var created = await TestEnv.CallApi(HttpMethod.Post, create, form("Evacuation drill at noon"), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Notifications: " + TestEnv.Show(created));
            long id = (long)created.Body["Data"]["Notification"]["Id"];
            Func<Task<JToken>> listed = async () => (await TestEnv.CallApi(HttpMethod.Post, "Notifications", new { OrgId = new[] { s.OrgId }, PageNumber = 1, PageLimit = 10 }, s.Token))
                .Body["Data"]["Notifications"].FirstOrDefault(n => (long)n["Id"] == id);
            Assert.Equal(0, (int)(await listed())["NoOfViews"]);

            var before = await TestEnv.CallApi(HttpMethod.Get, unread, null, s.Token);
            Assert.True((int?)before.Body?["Data"]?["TotalNumberOfRecords"] == 1, "GET Users/{id}/Notifications: " + TestEnv.Show(before));
            long delivery = (long)before.Body["Data"]["UserNotifications"][0]["UserNotificationId"];
            var read = await TestEnv.CallApi(HttpMethod.Put, "Users/" + s.UserId + "/Notifications/" + delivery, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "PUT Users/{id}/Notifications/{id}: " + TestEnv.Show(read));
            Assert.Equal(0, (int)(await TestEnv.CallApi(HttpMethod.Get, unread, null, s.Token)).Body["Data"]["TotalNumberOfRecords"]);
            Assert.Equal(1, (int)(await listed())["NoOfViews"]);
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Put, "Users/" + s.UserId + "/Notifications/" + (delivery + 100000), null, s.Token)).Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "Notifications/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Notifications: " + TestEnv.Show(deleted));
            Assert.Null(await listed());
        }
    }
}
