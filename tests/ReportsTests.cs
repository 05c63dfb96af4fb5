using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ReportsTests
    {
        // A dashboard of an organisation is created with its checks, listed, read, renamed and deleted by a signed-in user
        // with rights on the Dashboard; one without a name is refused and one that is gone answers 404.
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
        }
    }
}
