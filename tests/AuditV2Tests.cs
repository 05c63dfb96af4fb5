using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AuditV2Tests
    {
        // An audit planned for two days is created, read with its checks, closed, found in the list and deleted;
        // an end before the start is refused.
        [Fact]
        public async Task AuditIsPlannedClosedAndDeleted()
        {
            var s = WorkflowRecordSetup.Create("Audit V2");
            string path = "Organisations/" + s.OrgId + "/AuditV2";
            var audit = new { s.SiteId, s.CategoryId, StartTrigger = "Submit", StartDate = "2030-01-10T08:00:00Z", EndDate = "2030-01-11T17:00:00Z", Checks = WorkflowRecordSetup.Checks("Stores") };

            var created = await TestEnv.CallApi(HttpMethod.Post, path, audit, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));
            string item = path + "/" + (int)created.Body["Data"]["AuditId"];

            var read = await TestEnv.CallApi(HttpMethod.Get, item, null, s.Token);
            Assert.Equal("Open", (string)read.Body["Data"]["Audit"]["AuditState"]);
            Assert.Equal("Stores", (string)read.Body["Data"]["Audit"]["Checks"]["Sections"][0]["Checks"][0]["Value"]);

            var closed = await TestEnv.CallApi(HttpMethod.Put, item, new { s.SiteId, s.CategoryId, Trigger = "Close", audit.StartDate, audit.EndDate, audit.Checks }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT: " + TestEnv.Show(closed));
            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { }, s.Token);
            Assert.Equal("Closed", (string)list.Body["Data"]["Audits"][0]["AuditState"]);

            Assert.Equal("Success", (string)(await TestEnv.CallApi(HttpMethod.Delete, item, null, s.Token)).Body["Status"]);
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Get, item, null, s.Token)).Body["Status"]);

            var refused = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, s.CategoryId, StartTrigger = "Submit", StartDate = "2030-01-11T08:00:00Z", EndDate = "2030-01-10T08:00:00Z" }, s.Token);
            Assert.NotEqual("Success", (string)refused.Body["Status"]);
        }
    }
}
