using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class WorkflowsTests
    {
        // The workflow state types of a module are added by name, listed and deleted through the State Router (the
        // stand-in keeps them in workflow_state_types); deleting an unknown type gets its error answer.
        [Fact]
        public async Task StateTypesAreAddedListedAndDeleted()
        {
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("Workflow Module");
            string root = "Organisations/" + user.OrgId + "/Modules/" + moduleId + "/Workflows/States/Types";

            var added = await TestEnv.CallApi(HttpMethod.Post, root, new { Names = new[] { "Open", "Closed" } }, user.Token);
            Assert.True(added.Status == 200 && (string)added.Body["Status"] == "Success", "POST state types: " + TestEnv.Show(added));
            int closedId = (int)added.Body["Data"]["Result"]["Closed"];

            var listed = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.True(listed.Status == 200, "GET state types: " + TestEnv.Show(listed));
            Assert.Equal(new[] { "Open", "Closed" }, listed.Body["Data"].Select(t => (string)t["Name"]).ToArray());

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, root + "/" + closedId, null, user.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE state type: " + TestEnv.Show(deleted));
            var after = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.DoesNotContain(after.Body["Data"], t => (int)t["Id"] == closedId);

            var unknown = await TestEnv.CallApi(HttpMethod.Delete, root + "/" + (closedId + 100000), null, user.Token);
            Assert.Equal("State type not found.", (string)unknown.Body["Message"]);
        }
    }
}
