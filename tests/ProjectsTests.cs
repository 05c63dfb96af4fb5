/*
 * Walks a project through the project endpoints for an organisation whose session has rights on
 * Projects and two sites. The project is created on the first site, listed, renamed onto the
 * second site, read back, refused with a blank name, deleted and read as 404. Later steps depend
 * on the id from the create.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ProjectsTests
    {
        // A project of an organisation with its sites is created, listed, read, renamed with another site and deleted
        // by a signed-in user with rights on Projects; a project without a name is refused.
        [Fact]
        public async Task ProjectIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Projects");
            string org = "Organisations/" + s.OrgId;

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Project", new { ProjectName = "Pier works", Description = "East pier", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Project: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Project"]["Id"];

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/Projects/All", new { PageNumber = 1, PageSize = 10 }, s.Token);
            // Single throws if the listing holds this project twice or not at all.
            JToken listed = list.Body["Data"]["Projects"].Single(p => (int)p["Id"] == id);
            Assert.Equal(s.SiteA, (int)listed["Sites"][0]["SiteId"]);

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Project/" + id, new { ProjectName = "Pier works 2", SiteIds = new[] { s.SiteB } }, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Project: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Project/" + id, null, s.Token);
            Assert.Equal("Pier works 2", (string)read.Body["Data"]["Project"]["Name"]);
            // Single on Sites shows that the update replaced SiteA with SiteB rather than adding
            // to the list.
            Assert.Equal(s.SiteB, (int)read.Body["Data"]["Sites"].Single()["SiteId"]);

            // A name of a single space must also be refused with 400, not only an empty one.
            var noName = await TestEnv.CallApi(HttpMethod.Post, org + "/Project", new { ProjectName = " " }, s.Token);
            Assert.Equal(400, noName.Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Project/" + id, null, s.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Project: " + TestEnv.Show(deleted));
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Project/" + id, null, s.Token)).Status);
        }
    }
}
