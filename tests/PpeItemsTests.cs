using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PpeItemsTests
    {
        // A PPE item is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on PPE Items; one that is not there answers an error.
        [Fact]
        public Task RecordGoesThroughItsWorkflow()
        {
            return WorkflowRecordJob.Run("PPE Items", "PpeItemsV2", "PpeItemsUIDFormatOptions", "PpeItems_SSC");
        }

        // An update that sends no Checks keeps the stored checks and still moves the item on.
        [Fact]
        public async Task UpdateWithoutChecksIsSaved()
        {
            var s = OrgSetupSession.Create("PPE Items");
            int categoryId = WorkflowRecordJob.Prepare(s, "PPE Items", "PpeItemsUIDFormatOptions", "PpeItems_SSC", null);
            string path = "Organisations/" + s.OrgId + "/PpeItemsV2";
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Description\",\"Type\":\"text\",\"Value\":\"Torn gloves\"}]}]}");
            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", TestEnv.Show(created));
            int id = created.Body["Data"].SelectTokens("$..*").Where(t => t.Type == JTokenType.Integer).Select(t => (int)t).First();

            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { SiteId = s.SiteA, CategoryId = categoryId, Trigger = "Close", Comments = "fixed" }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", TestEnv.Show(closed));
            Assert.Contains("Torn gloves", (await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body.ToString());
        }
    }
}
