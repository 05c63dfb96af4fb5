/*
 * Checks the department API in a fixed order: create, list, change, read, history, unnamed create,
 * delete. Every later step reuses the id from the first answer.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class DepartmentsTests
    {
        // A department is created on a site, listed, read, renamed (the change is written to its history) and deleted
        // by a signed-in user with rights on Departments; a department without a name is refused.
        [Fact]
        public async Task DepartmentIsCreatedChangedWithHistoryAndDeleted()
        {
            var s = OrgSetupSession.Create("Departments");
            string org = "Organisations/" + s.OrgId;

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Department", new { DepartmentName = "Maintenance", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Department: " + TestEnv.Show(created));
            // The id is read from Data.department, with a lowercase key.
            int id = (int)created.Body["Data"]["department"]["Id"];

            // The list is a POST with an empty filter body.
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/Departments", new { }, s.Token);
            Assert.Contains(list.Body["Data"]["Departments"], d => (int)d["Id"] == id);

            // The PUT goes to the collection path with the id in its body, and moves the
            // department from SiteA alone to SiteA and SiteB.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Department", new { DepartmentId = id, DepartmentName = "Upkeep", SiteIds = new[] { s.SiteA, s.SiteB } }, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Department: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Department/" + id, null, s.Token);
            Assert.Equal("Upkeep", (string)read.Body["Data"]["department"]["Name"]);
            // Two sites must come back, showing the site list was replaced by the one sent in the
            // PUT.
            Assert.Equal(2, read.Body["Data"]["sites"].Count());
            var history = await TestEnv.CallApi(HttpMethod.Get, org + "/Department/" + id + "/History", null, s.Token);
            // At least one history entry's Comments must mention the new name.
            Assert.Contains(history.Body["Data"]["History"], h => ((string)h["Comments"]).Contains("Upkeep"));

            var noName = await TestEnv.CallApi(HttpMethod.Post, org + "/Department", new { DepartmentName = "" }, s.Token);
            Assert.Equal("Error", (string)noName.Body["Status"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Department/" + id, null, s.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Department: " + TestEnv.Show(deleted));
            // After deletion the GET answers HTTP 404, checked on the status code rather than a
            // Status field.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Department/" + id, null, s.Token)).Status);
        }
    }
}
