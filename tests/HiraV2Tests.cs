using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class HiraV2Tests
    {
        // A HIRA gets a UID in the organisation's format, is moved on and listed, and its Excel export is written;
        // a start trigger its workflow lacks is refused.
        [Fact]
        public async Task HiraIsNumberedMovedOnAndExported()
        {
            var s = WorkflowRecordSetup.Create("HIRA V2");
            string path = "Organisations/" + s.OrgId + "/HiraV2";

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, s.CategoryId, StartTrigger = "Submit", Checks = WorkflowRecordSetup.Checks("Hot work") }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["HiraV2Id"];

            var moved = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { s.SiteId, s.CategoryId, Trigger = "Close", Checks = WorkflowRecordSetup.Checks("Hot work done") }, s.Token);
            Assert.True((string)moved.Body?["Status"] == "Success", "PUT: " + TestEnv.Show(moved));
            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.Equal("Closed", (string)read.Body["Data"]["HiraState"]);
            Assert.Matches("^O[0-9A-F]{6}/NY/C[0-9A-F]{6}/00001$", (string)read.Body["Data"]["Uid"]);

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { }, s.Token);
            Assert.Equal(1, (int)list.Body["Data"]["RecordCount"]);
            var export = await TestEnv.CallApi(HttpMethod.Post, path + "/Export", new { }, s.Token);
            Assert.True((string)export.Body?["Status"] == "Success", "Export: " + TestEnv.Show(export));

            var refused = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, s.CategoryId, StartTrigger = "Approve" }, s.Token);
            Assert.NotEqual("Success", (string)refused.Body["Status"]);
            Assert.Equal("Success", (string)(await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token)).Body["Status"]);
        }
    }
}
