using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ReportsTests
    {
        // A dashboard of an organisation is created with its checks, listed, read, renamed and deleted by a signed-in user
        // with rights on the Dashboard; one without a name is refused and one that is gone answers 404. An audit's
        // remarks in the quarter-wise report come from its score and its performance rating, and another quarter answers
        // with its own remarks.
        [Fact]
        public async Task DashboardIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Dashboard", "Reports");
            string org = "Organisations/" + s.OrgId + "/Reports/Dashboards";

            var created = await TestEnv.CallApi(HttpMethod.Post, org, new { Name = "Site safety", Checks = new { Widgets = new[] { "IncidentsByMonth" } } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Dashboards: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["DashboardID"];

            var list = await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token);
            Assert.True(list.Body["Data"]["Dashboards"].Any(d => (int)d["Id"] == id), "GET Dashboards: " + TestEnv.Show(list));

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/" + id, null, s.Token);
            Assert.Equal("Site safety", (string)read.Body["Data"]["Dashboard"]["Name"]);
            Assert.Contains("IncidentsByMonth", (string)read.Body["Data"]["Checks"]);

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/" + id, new { Name = "Site safety 2" }, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Dashboards: " + TestEnv.Show(changed));
            Assert.Equal("Site safety 2", (string)(await TestEnv.CallApi(HttpMethod.Get, org + "/" + id, null, s.Token)).Body["Data"]["Dashboard"]["Name"]);

            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org, new { Name = "" }, s.Token)).Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Dashboards: " + TestEnv.Show(deleted));
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/" + id, null, s.Token)).Status);

            // An audit of the site scoring 85% falls in the "80% - 89%" band of its performance rating: Very Good.
            string checks = "{\"Sections\":[{\"SectionName\":\"Total Marks\",\"Checks\":[{\"Check\":\"Total Max.Marks\",\"Value\":200},{\"Check\":\"Total Obtained Marks\",\"Value\":170}]},"
                + "{\"SectionName\":\"Performance rating\",\"Checks\":[{\"Check\":\"90% - 100%\",\"Value\":\"A - Excellent\"},{\"Check\":\"80% - 89%\",\"Value\":\"B - Very Good\"}]}]}";
            using (var db = TestEnv.OpenDb())
            {
                new MySqlCommand("INSERT INTO incident_sites (incident_location_id, user_id) VALUES (" + s.SiteA + ", " + s.UserId + ")", db).ExecuteNonQuery();
                new MySqlCommand("INSERT INTO audits (organisation_id, site_id, name, start_date, status) VALUES (" + s.OrgId + ", " + s.SiteA + ", 'Q4 audit', '2026-11-02', 1)", db).ExecuteNonQuery();
                var insertChecks = new MySqlCommand("INSERT INTO audit_checks (audit_id, checks, status) VALUES (LAST_INSERT_ID(), @checks, 1)", db);
                insertChecks.Parameters.AddWithValue("@checks", checks);
                insertChecks.ExecuteNonQuery();
            }
            var remarks = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Reports/AuditQuarterWiseRemarks?quarter=Oct-Dec&year=2026", null, s.Token);
            var site = remarks.Body?["Data"]?["AuditCounts"]?.FirstOrDefault(c => (int)c["SiteId"] == s.SiteA);
            Assert.True(site != null && (int)site["VeryGood"] == 1 && (int)site["Excellent"] == 0, "GET AuditQuarterWiseRemarks: " + TestEnv.Show(remarks));
            // The previous quarter has no audit: its answer is its own, not the cached one of Oct-Dec.
            var previous = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Reports/AuditQuarterWiseRemarks?quarter=Jul-Sep&year=2026", null, s.Token);
            Assert.True((string)previous.Body?["Data"]?["Quarter"] == "Jul-Sep" && !previous.Body["Data"]["AuditCounts"].Any(), "GET AuditQuarterWiseRemarks Jul-Sep: " + TestEnv.Show(previous));
        }
    }
}
