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
        /// A signed-in user of a licensed organisation (an invoice running today) removes a device of theirs through the
        /// organisation's route: the device is made inactive and a second removal finds no device.
        /// </summary>
        [Fact]
        public async Task DeviceIsRemovedThroughTheOrganisation()
        {
            var s = OrgSetupSession.Create();
            int deviceId;
            using (var db = TestEnv.OpenDb())
            {
                new MySqlCommand("INSERT INTO packages (name) VALUES ('Devices " + s.OrgId + "'); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", LAST_INSERT_ID(), UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1)", db).ExecuteNonQuery();
                deviceId = Convert.ToInt32(new MySqlCommand("INSERT INTO user_devices (user_id, owner_id, device_type, end_point, uuid, status, is_app_user, created) VALUES ("
                    + s.UserId + ", " + s.UserId + ", 1, 'arn:aws:sns:us-east-1:123456789012:endpoint/GCM/app/" + s.UserId + "', 'device-" + s.UserId + "', 1, 1, UTC_TIMESTAMP()); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            }
            string path = "Organisations/" + s.OrgId + "/Users/" + s.UserId + "/UserDevices/" + deviceId;

            var removed = await TestEnv.CallApi(HttpMethod.Delete, path, null, s.Token);
            Assert.True(removed.Status == 200 && (string)removed.Body["Status"] == "Success", "DELETE UserDevices: " + TestEnv.Show(removed));
            using (var db = TestEnv.OpenDb())
                Assert.Equal(0, Convert.ToInt32(new MySqlCommand("SELECT status FROM user_devices WHERE id = " + deviceId, db).ExecuteScalar()));

            var again = await TestEnv.CallApi(HttpMethod.Delete, path, null, s.Token);
            Assert.True(again.Status == 404, "DELETE UserDevices of a removed device: " + TestEnv.Show(again));
        }
    }
}
