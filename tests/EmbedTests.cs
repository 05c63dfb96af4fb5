/*
 * An integration test grants a catalogue dashboard to an organisation and follows it through to
 * guest-token embedding. Rows are seeded directly in MySQL and the API is called over HTTP. The
 * guest token's JWT payload is decoded locally to check its claims, and the requests the API sent
 * on to Superset are read back through TestEnv.StandInRequests.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class EmbedTests
    {
        // A master dashboard of the catalogue is granted to the organisation (an unknown one is refused) and then listed
        // with its access; a guest token for it is minted by the Superset stand-in for the signed-in user, limited to the
        // organisation's rows; the mobile endpoints reach Superset as that guest (the stand-in holds no charts, so the
        // dashboard answers an empty chart set), and a request naming no charts is refused.
        [Fact]
        public async Task DashboardIsGrantedAndEmbeddedWithAGuestToken()
        {
            var s = OrgSetupSession.Create("Dashboard");
            // A random embed uuid keeps this run's dashboard apart, so the Single listing check
            // and the request-path check match only it.
            string embedUuid = "embed-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int dashboardId;
            using (var db = TestEnv.OpenDb())
            {
                // Giving the user a known user_uid lets the token's username claim be compared
                // exactly.
                new MySqlCommand("UPDATE users SET user_uid = 'U-" + s.UserId + "' WHERE id = " + s.UserId, db).ExecuteNonQuery();
                dashboardId = Convert.ToInt32(new MySqlCommand("INSERT INTO master_dashboards (name, category, superset_full_embed_uuid, status) " +
                                                               "VALUES ('Safety Overview', 'Safety', '" + embedUuid + "', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            }
            string org = "Organisation/" + s.OrgId + "/Embed/";

            var granted = await TestEnv.CallApi(HttpMethod.Post, org + "DashboardAccess", new { MasterDashboardId = dashboardId }, s.Token);
            Assert.True((string)granted.Body?["Status"] == "Success", "POST DashboardAccess: " + TestEnv.Show(granted));
            // An id 100000 past the seeded one is taken as unknown, and the call must answer HTTP
            // 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Post, org + "DashboardAccess", new { MasterDashboardId = dashboardId + 100000 }, s.Token)).Status);
            var access = await TestEnv.CallApi(HttpMethod.Get, org + "DashboardAccess", null, s.Token);
            Assert.Contains(access.Body["Data"]["OrganisationDashboardAccess"], a => (int)a["MasterDashboardId"] == dashboardId);
            var dashboards = await TestEnv.CallApi(HttpMethod.Get, org + "Dashboards", null, s.Token);
            Assert.Equal(embedUuid, (string)dashboards.Body["Data"]["EmbedDashboards"].Single()["SupersetFullEmbedUuid"]);

            var token = await TestEnv.CallApi(HttpMethod.Post, org + "GuestToken", new { ResourceType = "master_dashboard", ResourceUuid = dashboardId.ToString() }, s.Token);
            Assert.True((string)token.Body?["Status"] == "Success", "POST GuestToken: " + TestEnv.Show(token));
            // The JWT payload is the second dot-separated part, in base64url. Swapping - and _
            // back to + and /, then padding with =, makes it standard base64. For example, a
            // 10-character payload gets (4 - 2) % 4 = 2 padding characters, and a 12-character one
            // gets none.
            string payload = ((string)token.Body["Data"]["GuestToken"]).Split('.')[1].Replace('-', '+').Replace('_', '/');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload + new string('=', (4 - payload.Length % 4) % 4))));
            Assert.Equal("U-" + s.UserId, (string)claims["user"]["username"]);
            Assert.Equal(embedUuid, (string)claims["resources"][0]["id"]);
            // The row-level rule limits the guest to this organisation's rows by org_id.
            Assert.Equal("org_id IN (" + s.OrgId + ")", (string)claims["rls_rules"][0]["clause"]);
            // Leaving out ResourceUuid must be rejected with HTTP 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "GuestToken", new { ResourceType = "master_dashboard" }, s.Token)).Status);

            var specs = await TestEnv.CallApi(HttpMethod.Post, org + "ChartSpecs", new { MasterDashboardId = dashboardId }, s.Token);
            Assert.Equal(200, specs.Status);
            Assert.Empty(specs.Body["Charts"]);
            // The recorded outgoing request must target the chart-specs path for this embed uuid
            // and carry the guest token in an X-GuestToken header.
            Assert.Contains(TestEnv.StandInRequests(), r => ((string)r["path"]).EndsWith("/telmevo/dashboard/" + embedUuid + "/chart-specs") && r["headers"]["X-GuestToken"] != null);
            // ChartData posted with only a dashboard id names no charts, so it gets HTTP 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "ChartData", new { MasterDashboardId = dashboardId }, s.Token)).Status);
        }
    }
}
