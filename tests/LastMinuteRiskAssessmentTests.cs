using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LastMinuteRiskAssessmentTests
    {
        // An assessment starts in its workflow's first state and is closed by the "Close" trigger; a trigger the
        // closed state does not have is refused and leaves it closed; its PDF is written; deleted, it is no longer found.
        [Fact]
        public async Task AssessmentIsClosedByItsTrigger()
        {
            var s = WorkflowRecordSetup.Create("Last Minute Risk Assessment");
            string path = "Organisations/" + s.OrgId + "/LastMinuteRiskAssessment";

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, s.CategoryId, StartTrigger = "Submit", Checks = WorkflowRecordSetup.Checks("Lifting") }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));
            string item = path + "/" + (int)created.Body["Data"]["LastMinuteRiskAssessmentId"];

            var closed = await TestEnv.CallApi(HttpMethod.Put, item, new { s.SiteId, s.CategoryId, Trigger = "Close" }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT Close: " + TestEnv.Show(closed));
            var again = await TestEnv.CallApi(HttpMethod.Put, item, new { s.SiteId, s.CategoryId, Trigger = "Submit" }, s.Token);
            Assert.Equal("Error", (string)again.Body["Status"]);

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { }, s.Token);
            Assert.Equal("Closed", (string)list.Body["Data"]["LastMinuteRiskAssessmentList"][0]["LastMinuteRiskAssessmentStatusName"]);

            var pdf = await TestEnv.CallApi(HttpMethod.Get, item + "/Export", null, s.Token);
            Assert.True((string)pdf.Body?["Status"] == "Success", "PDF: " + TestEnv.Show(pdf));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(TestEnv.Root, "out", "site", (string)pdf.Body["Data"]["ExportResponse"]["FilePath"])));

            Assert.Equal("Success", (string)(await TestEnv.CallApi(HttpMethod.Delete, item, null, s.Token)).Body["Status"]);
            var gone = await TestEnv.CallApi(HttpMethod.Get, item, null, s.Token);
            Assert.Equal("Last Minute Risk Assessment not found.", (string)gone.Body["Message"]);
        }
    }
}
