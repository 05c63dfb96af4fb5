/*
 * Covers a device's lifecycle across two route families. Registration and the picture change use
 * user routes with no organisation, and removal uses the organisation's user route. Between them,
 * a separate sender process must deliver a notification to the user, so the test polls the
 * database while that process runs. The device id returned at registration is the key of the
 * removal path.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class UserDevicesTests
    {
        /// <summary>
        /// A signed-in user of a licensed organisation (an invoice running today) registers a device (its push token
        /// gets an SNS endpoint, moto_server) and changes the picture through the routes without an organisation, is
        /// pushed a notification sent now by the running sender (004), and removes the device through the
        /// organisation's route: the device is made inactive and a second removal finds no device.
        /// </summary>
        [Fact]
        public async Task DeviceIsRemovedThroughTheOrganisation()
        {
            var s = OrgSetupSession.Create("Notifications");
            // The invoice starts 30 days back and ends 335 days ahead, so today falls inside a
            // period of about a year. LAST_INSERT_ID links the invoice to the package inserted
            // earlier in the same command.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO packages (name) VALUES ('Devices " + s.OrgId + "'); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", LAST_INSERT_ID(), UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1)", db).ExecuteNonQuery();
            var device = await TestEnv.CallApi(HttpMethod.Post, "Users/" + s.UserId + "/UserDevices", new { DeviceType = 0, DeviceId = "token-" + s.UserId }, s.Token);
            // Registering with DeviceType 0 is expected to return an EndPoint whose text contains
            // ':endpoint/GCM/'. The returned Id is what the removal path below is built from.
            Assert.True((string)device.Body?["Status"] == "Success" && ((string)device.Body["Data"]["UserDevice"]["EndPoint"]).Contains(":endpoint/GCM/"), "POST UserDevices: " + TestEnv.Show(device));
            int deviceId = (int)device.Body["Data"]["UserDevice"]["Id"];
            var picture = await TestEnv.CallApi(HttpMethod.Post, "Users/" + s.UserId + "/UpdatePicture", (Func<HttpContent>)(() => new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47 }), "file", "me.png" } }), s.Token);
            Assert.True((string)picture.Body?["Status"] == "Success", "POST UpdatePicture: " + TestEnv.Show(picture));

            // The sender process runs only inside this block, so the notification must be sent and
            // delivered before the block ends.
            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                var now = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Notifications", (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent("Leave the building"), "Description" }, { new StringContent("push_notification"), "PortalNotificationType" } }), s.Token);
                // The query is built once from the notification id in the response. It counts rows
                // for this receiver with notification_status 3.
                string sent = "SELECT COUNT(*) FROM user_notifications WHERE notification_status = 3 AND receiver_id = " + s.UserId + " AND notification_id = " + (long?)now.Body?["Data"]?["Notification"]?["Id"];
                Func<bool> pushed = () => { using (var db = TestEnv.OpenDb()) return Convert.ToInt32(new MySqlCommand(sent, db).ExecuteScalar()) == 1; };
                // Polls every half second for up to 480 seconds and stops early once the row
                // appears. The assert after the loop checks once more, so a row written right at
                // the deadline still passes.
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && !pushed();) await Task.Delay(500);
                // Only the last 3000 characters of the sender's output go into the failure
                // message. Math.Max keeps the start index at 0 when the output is shorter.
                Assert.True(pushed(), "registered device not pushed: " + TestEnv.Show(now) + "\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }
            string path = "Organisations/" + s.OrgId + "/Users/" + s.UserId + "/UserDevices/" + deviceId;

            var removed = await TestEnv.CallApi(HttpMethod.Delete, path, null, s.Token);
            Assert.True(removed.Status == 200 && (string)removed.Body["Status"] == "Success", "DELETE UserDevices: " + TestEnv.Show(removed));
            // Removal keeps the device row and sets its status to 0. That is why the second DELETE
            // on the same path is expected to answer 404.
            using (var db = TestEnv.OpenDb())
                Assert.Equal(0, Convert.ToInt32(new MySqlCommand("SELECT status FROM user_devices WHERE id = " + deviceId, db).ExecuteScalar()));

            var again = await TestEnv.CallApi(HttpMethod.Delete, path, null, s.Token);
            Assert.True(again.Status == 404, "DELETE UserDevices of a removed device: " + TestEnv.Show(again));
        }
    }
}
