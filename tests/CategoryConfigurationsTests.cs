/*
 * Drives one category through its whole life over the HTTP API with TestEnv.CallApi, and every
 * step after the first POST reuses the id it returned, so the steps must run in this order. Each
 * answer is an HTTP status plus a parsed JSON body, and TestEnv.Show puts the whole answer into a
 * failed assertion's message.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class CategoryConfigurationsTests
    {
        // A record category of a module is created for a site (and offered while published), read, listed, changed (a
        // drop-down check with its options and a module-association picker), unpublished and deleted; one without a
        // name is refused and a deleted one is no longer found.
        [Fact]
        public async Task CategoryIsCreatedChangedAndDeleted()
        {
            // The session supplies the organisation, the sites SiteA and SiteB and the token sent
            // on every call; ModulesTestData gives a fresh module for the categories to belong to.
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("Category Module");
            string root = "Organisations/" + user.OrgId + "/Modules/" + moduleId + "/Categories";

            var created = await TestEnv.CallApi(HttpMethod.Post, root,
                new { Name = "Daily talk", Configuration = new { Sections = new object[0] }, IsPublished = true, SiteIds = new[] { user.SiteA } }, user.Token);
            Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST Categories: " + TestEnv.Show(created));
            // The new id comes back in Data.Id and is read as a string and then parsed, so a
            // non-numeric id throws here rather than in a later step.
            int categoryId = int.Parse((string)created.Body["Data"]["Id"]);
            var dropdown = await TestEnv.CallApi(HttpMethod.Get, root + "/Dropdown", null, user.Token);
            // The category was created with IsPublished true, which is why it must already be
            // offered in the drop-down list.
            Assert.Contains(dropdown.Body["Data"], c => (int)c["CategoryId"] == categoryId);

            // The PUT widens the sites from SiteA alone to SiteA and SiteB and replaces the empty
            // sections with one drop-down check whose association points back at the same module.
            var changed = await TestEnv.CallApi(HttpMethod.Put, root + "/" + categoryId,
                new { Name = "Daily toolbox talk", Configuration = new { Sections = new[] { new { Checks = new[] { new { Id = "c1", Type = "dropdown", CheckConfiguration = new {
                    Options = new[] { new { Id = 1, Label = "Yes" } }, ModuleAssociationConfiguration = new { TargetModuleId = moduleId } } } } } } }, SiteIds = new[] { user.SiteA, user.SiteB } }, user.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Categories: " + TestEnv.Show(changed));

            var unpublished = await TestEnv.CallApi(HttpMethod.Put, root + "/" + categoryId + "/Publish", new { IsPublished = false }, user.Token);
            Assert.True((string)unpublished.Body["Status"] == "Success", "PUT Publish: " + TestEnv.Show(unpublished));

            // The read comes after the unpublish, so IsPublished must now be false; the single
            // record sits one level deeper, under Data.Data.
            var read = await TestEnv.CallApi(HttpMethod.Get, root + "/" + categoryId, null, user.Token);
            Assert.True(read.Status == 200, "GET Category: " + TestEnv.Show(read));
            Assert.Equal("Daily toolbox talk", (string)read.Body["Data"]["Data"]["Name"]);
            Assert.False((bool)read.Body["Data"]["Data"]["IsPublished"]);

            var listed = await TestEnv.CallApi(HttpMethod.Post, root + "/All", new { }, user.Token);
            Assert.Contains(listed.Body["Data"]["CategoryConfigurations"], c => (int)c["Id"] == categoryId);

            var unnamed = await TestEnv.CallApi(HttpMethod.Post, root, new { Name = "" }, user.Token);
            // Any Status other than Success passes, whatever the HTTP status code is.
            Assert.NotEqual("Success", (string)unnamed.Body["Status"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, root + "/" + categoryId, null, user.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Category: " + TestEnv.Show(deleted));
            // The same GET that read the category must now answer Status "Fail".
            var gone = await TestEnv.CallApi(HttpMethod.Get, root + "/" + categoryId, null, user.Token);
            Assert.Equal("Fail", (string)gone.Body["Status"]);
        }
    }
}
