using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class KikenYochiTrainingTests
    {
        // A training record is created at the start of its category's workflow, read, moved on by a trigger,
        // listed, exported and deleted; a category the organisation lacks is refused.
        [Fact]
        public async Task TrainingRecordFollowsItsWorkflow()
        {
            var s = WorkflowRecordSetup.Create("Kiken Yochi Training");
            string path = "Organisations/" + s.OrgId + "/KikenYochiTraining";

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, s.CategoryId, StartTrigger = "Submit", Checks = WorkflowRecordSetup.Checks("Wet floor") }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["KikenYochiTrainingId"];

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.Equal("Open", (string)read.Body["Data"]["KikenYochiTrainingStatusName"]);
            Assert.Equal("Wet floor", (string)read.Body["Data"]["Checks"]["Sections"][0]["Checks"][0]["Value"]);

            var updated = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { s.SiteId, s.CategoryId, Trigger = "Close", Checks = WorkflowRecordSetup.Checks("Dry") }, s.Token);
            Assert.True((string)updated.Body?["Status"] == "Success", "PUT: " + TestEnv.Show(updated));
            read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.Equal("Closed", (string)read.Body["Data"]["KikenYochiTrainingStatusName"]);

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { }, s.Token);
            Assert.Equal(1, (int)list.Body["Data"]["TotalRecords"]);

            var export = await TestEnv.CallApi(HttpMethod.Post, path + "/Export", new { }, s.Token);
            Assert.True((string)export.Body?["Status"] == "Success", "Export: " + TestEnv.Show(export));
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", (string)export.Body["Data"]["ExportResponse"]["FilePath"])));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            Assert.Equal("Success", (string)deleted.Body["Status"]);
            read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.Equal("Kiken Yochi Training not found.", (string)read.Body["Message"]);

            var refused = await TestEnv.CallApi(HttpMethod.Post, path, new { s.SiteId, CategoryId = s.CategoryId + 100000, StartTrigger = "Submit" }, s.Token);
            Assert.Equal("Category configuration not found by ID", (string)refused.Body["Message"]);
        }
    }
}
