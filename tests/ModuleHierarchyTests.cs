/*
 * Exercises the module hierarchy routes in a fixed order, since each call uses an id returned by
 * an earlier one. The root level is created first and a second level is renamed. A node is created
 * and then pointed at that level as its child level, and a node under it is added by ParentNodeId.
 * The final read checks the root id, the renamed level and the parent link together.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ModuleHierarchyTests
    {
        // A signed-in member of an organisation builds a module's hierarchy: levels and values are created, renamed and
        // linked, and the hierarchy read back holds them; a level without a name is refused.
        [Fact]
        public async Task HierarchyLevelsAndValuesAreKept()
        {
            var user = OrgSetupSession.Create();
            // ModulesTestData.NewModule returns a module id; the hierarchy lives under this module
            // within the session's organisation.
            int moduleId = ModulesTestData.NewModule("Hierarchy Module");
            string root = "Organisations/" + user.OrgId + "/Modules/" + moduleId + "/Hierarchy";

            // Only the first level is flagged IsRoot, and the read below must report its id as
            // RootLevelId.
            var area = await TestEnv.CallApi(HttpMethod.Post, root + "/Levels", new { Name = "Area", IsRoot = true }, user.Token);
            Assert.True(area.Status == 200 && (string)area.Body["Status"] == "Success", "POST Levels: " + TestEnv.Show(area));
            int areaId = (int)area.Body["Data"]["levelId"];
            var line = await TestEnv.CallApi(HttpMethod.Post, root + "/Levels", new { Name = "Line" }, user.Token);
            int lineId = (int)line.Body["Data"]["levelId"];

            var renamed = await TestEnv.CallApi(HttpMethod.Put, root + "/Levels/" + lineId, new { Name = "Production line" }, user.Token);
            Assert.True((string)renamed.Body["Status"] == "Success", "PUT Levels: " + TestEnv.Show(renamed));

            var north = await TestEnv.CallApi(HttpMethod.Post, root + "/Nodes", new { Name = "North yard" }, user.Token);
            Assert.True((string)north.Body["Status"] == "Success", "POST Nodes: " + TestEnv.Show(north));
            int northId = (int)north.Body["Data"]["nodeId"];
            // Setting the node's ChildLevelId to the renamed level comes before the child node is
            // posted with ParentNodeId.
            var linked = await TestEnv.CallApi(HttpMethod.Put, root + "/Nodes/" + northId, new { ChildLevelId = lineId }, user.Token);
            Assert.True((string)linked.Body["Status"] == "Success", "PUT Nodes: " + TestEnv.Show(linked));
            var lineA = await TestEnv.CallApi(HttpMethod.Post, root + "/Nodes", new { ParentNodeId = northId, Name = "Line A" }, user.Token);
            Assert.True((string)lineA.Body["Status"] == "Success", "POST child node: " + TestEnv.Show(lineA));

            var read = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.True(read.Status == 200, "GET Hierarchy: " + TestEnv.Show(read));
            Assert.Equal(areaId, (int)read.Body["Data"]["RootLevelId"]);
            Assert.Contains(read.Body["Data"]["Levels"], l => (string)l["Name"] == "Production line");
            Assert.Contains(read.Body["Data"]["Nodes"], n => (string)n["Name"] == "Line A" && (int)n["ParentNodeId"] == northId);

            // An empty name must not answer Success; any other status is accepted.
            var unnamed = await TestEnv.CallApi(HttpMethod.Post, root + "/Levels", new { Name = "" }, user.Token);
            Assert.NotEqual("Success", (string)unnamed.Body["Status"]);
        }
    }
}
