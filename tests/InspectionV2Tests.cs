using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class InspectionV2Tests
    {
        // An inspection is created, a scheduled occurrence of it (asked for without signing in, as the timer
        // engine does) becomes a second record with its site, category and checks, the first is closed and the
        // second deleted; an unknown site is refused.
        [Fact]
        public async Task InspectionAndItsScheduledOccurrence()
        {
            var s = WorkflowRecordSetup.Create("Inspection V2");
            string path = "Organisations/" + s.OrgId + "/InspectionV2";

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, s.CategoryId, StartTrigger = "Submit", Checks = WorkflowRecordSetup.Checks("Scaffold tag") }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["InspectionId"];

            var occurrence = await TestEnv.CallApi(HttpMethod.Post, path + "/" + id + "/ScheduledOccurrences", new { StartTrigger = "Submit" });
            Assert.True((string)occurrence.Body?["Status"] == "Success", "occurrence: " + TestEnv.Show(occurrence));
            int second = (int)occurrence.Body["Data"]["InspectionId"];
            var copy = await TestEnv.CallApi(HttpMethod.Get, path + "/" + second, null, s.Token);
            Assert.Equal("Scaffold tag", (string)copy.Body["Data"]["Checks"]["Sections"][0]["Checks"][0]["Value"]);

            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { s.SiteId, s.CategoryId, Trigger = "Close" }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT: " + TestEnv.Show(closed));
            Assert.Equal("Closed", (string)(await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body["Data"]["InspectionStatusName"]);

            Assert.Equal("Success", (string)(await TestEnv.CallApi(HttpMethod.Delete, path + "/" + second, null, s.Token)).Body["Status"]);
            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { }, s.Token);
            Assert.Equal(1, (int)list.Body["Data"]["TotalRecords"]);

            var refused = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteId + 100000, s.CategoryId, StartTrigger = "Submit" }, s.Token);
            Assert.Equal("Site not found or inactive for given site Id", (string)refused.Body["Message"]);
        }
    }
}
