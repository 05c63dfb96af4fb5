using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class InventoryTests
    {
        // An inventory item goes through its workflow: created, listed, moved on with changed checks, exported, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("Inventory Org");
            await user.WorkflowRecordJob("Inventory", "SiteIds", "Inventory", "InventoryUIDFormatOptions", "INV_SSC");
        }

        // An item whose checks hold its Item Name and Item Id/Code is named by both, joined by a space.
        [Fact]
        public async Task ItemIsNamedByItsNameAndCode()
        {
            var user = await PermitsUser.SignUpAndIn("Inventory Org");
            var (categoryId, siteId) = user.SetUpWorkflowModule("Inventory", "InventoryUIDFormatOptions", "INV_SSC");
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Item\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Item Name\",\"Type\":\"text\",\"Value\":\"Pump\"},"
                + "{\"Id\":\"c2\",\"Check\":\"Item Id/Code\",\"Type\":\"text\",\"Value\":\"P-01\"}]}]}");
            var created = await user.Call(HttpMethod.Post, "Organisations/" + user.OrgId + "/Inventory", new { SiteIds = new[] { siteId }, CategoryId = categoryId, StartTrigger = "Create", Checks = checks });
            Assert.True((string)created.Body?["Status"] == "Success", "POST Inventory: " + TestEnv.Show(created));
            var read = await user.Call(HttpMethod.Get, "Organisations/" + user.OrgId + "/Inventory/" + (int)((JProperty)created.Body["Data"].First).Value);
            Assert.True((string)read.Body?.SelectToken("$.Data.InventoryName") == "Pump P-01", "GET Inventory: " + TestEnv.Show(read));
        }
    }
}
