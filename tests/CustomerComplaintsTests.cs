using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class CustomerComplaintsTests
    {
        // A signed-in user with rights on Customer Complaints sets up a complaint form for a site, raises a complaint
        // on it through the organisation's workflow, reads and lists it, closes it by an update and reads its history;
        // a complaint or change whose checks are too long is refused and saves nothing; a complaint that is not there
        // answers an error.
        [Fact]
        public async Task ComplaintIsRaisedClosedAndItsHistoryKept()
        {
            var s = OrgSetupSession.Create("Customer Complaints");
            WorkflowRecordJob.AddWorkflow(s, "Customer Complaints");
            string path = "Organisations/" + s.OrgId + "/Customer-Complaints";
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Complaint\",\"Type\":\"text\",\"Value\":\"Late delivery\"}]}]}");

            var form = await TestEnv.CallApi(HttpMethod.Post, path + "/Configurations", new { Name = "Retail", SiteIds = new[] { s.SiteA }, Configuration = new { Sections = new object[0] } }, s.Token);
            Assert.True((string)form.Body?["Status"] == "Success", "POST Configurations: " + TestEnv.Show(form));
            int configurationId = (int)form.Body["Data"]["ConfigurationId"];

            var raised = await TestEnv.CallApi(HttpMethod.Post, path,
                new { SiteId = s.SiteA, ConfigurationId = configurationId, AssignedTo = new[] { s.UserId }, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)raised.Body?["Status"] == "Success", "POST Customer-Complaints: " + TestEnv.Show(raised));
            int id = (int)raised.Body["Data"]["ComplaintId"];

            // Checks too long for their column are refused, and the refused create and update leave nothing behind.
            var longChecks = JObject.Parse(checks.ToString().Replace("Late delivery", new string('x', 70000)));
            var refused = await TestEnv.CallApi(HttpMethod.Post, path,
                new { SiteId = s.SiteA, ConfigurationId = configurationId, AssignedTo = new[] { s.UserId }, StartTrigger = "Create", Checks = longChecks }, s.Token);
            Assert.True((string)refused.Body?["Status"] == "Error", "POST Customer-Complaints (checks too long): " + TestEnv.Show(refused));
            var refusedChange = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id,
                new { SiteId = s.SiteB, ConfigurationId = configurationId, AssignedTo = new[] { s.UserId }, Trigger = "Close", Checks = longChecks }, s.Token);
            Assert.True((string)refusedChange.Body?["Status"] == "Error", "PUT Customer-Complaints (checks too long): " + TestEnv.Show(refusedChange));

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.Equal("Open", (string)read.Body["Data"]["CustomerComplaint"]["ComplaintState"]);
            Assert.Equal(s.SiteA, (int)read.Body["Data"]["CustomerComplaint"]["SiteId"]);
            Assert.Contains("Late delivery", read.Body["Data"]["CustomerComplaint"]["ChecksJson"].ToString());
            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.Equal(id, (int)Assert.Single(list.Body["Data"]["CustomerComplaints"])["Id"]);

            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id,
                new { SiteId = s.SiteA, ConfigurationId = configurationId, AssignedTo = new[] { s.UserId }, Trigger = "Close", Comments = "refunded", Checks = checks }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT Customer-Complaints: " + TestEnv.Show(closed));
            var history = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id + "/History", null, s.Token);
            Assert.Contains("Closed", history.Body.ToString());

            var missing = await TestEnv.CallApi(HttpMethod.Get, path + "/999999", null, s.Token);
            Assert.NotEqual("Success", (string)missing.Body?["Status"]);
        }
    }
}
