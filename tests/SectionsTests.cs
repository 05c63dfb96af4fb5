/*
 * Creates a section on site A, lists it, renames it and moves it to site B, reads it back, tries a
 * nameless create and deletes it, all over the HTTP API inside an OrgSetupSession organisation.
 * Here org has no trailing slash, so each route adds its own "/".
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SectionsTests
    {
        // A section of an organisation is created on a site, listed, read, moved to another site and deleted by a
        // signed-in user with rights on Sections; a section without a name is refused.
        [Fact]
        public async Task SectionIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Sections");
            string org = "Organisations/" + s.OrgId;

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Section", new { SectionName = "Assembly", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Section: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Section"]["Id"];

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/Section/All", new { }, s.Token);
            // The list comes back under Data.Sections; the check needs the new id to be among
            // them.
            Assert.Contains(list.Body["Data"]["Sections"], x => (int)x["Id"] == id);

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Section/" + id, new { SectionName = "Assembly 2", SiteIds = new[] { s.SiteB } }, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Section: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Section/" + id, null, s.Token);
            Assert.Equal("Assembly 2", (string)read.Body["Data"]["Section"]["Name"]);
            // Single() also proves the PUT replaced site A instead of adding site B, since two
            // sites would make it throw.
            Assert.Equal(s.SiteB, (int)read.Body["Data"]["Sites"].Single()["SiteId"]);

            var noName = await TestEnv.CallApi(HttpMethod.Post, org + "/Section", new { SectionName = "" }, s.Token);
            // Here the HTTP status code itself is checked: 400 for an empty name, and 404 below
            // once the section is deleted.
            Assert.Equal(400, noName.Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Section/" + id, null, s.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Section: " + TestEnv.Show(deleted));
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Section/" + id, null, s.Token)).Status);
        }
    }
}
