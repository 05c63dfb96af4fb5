using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class MocV2Tests
    {
        // A management-of-change request is raised through the organisation's workflow, read, listed, closed by an update,
        // exported to a file and deleted by a signed-in user with rights on Moc V2; one that is not there answers an error.
        [Fact]
        public Task MocIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Moc V2", "MocV2", "MocV2UIDFormatOptions", "MOC_SSC");
        }

        // A MoC raised at the second site stays out of the user's list and export once the user no longer has that site,
        // whether the filter names the site or (export) names none.
        [Fact]
        public async Task MocOfASiteTheUserLostIsNeitherListedNorExported()
        {
            var s = OrgSetupSession.Create("Moc V2");
            int categoryId = WorkflowRecordJob.Prepare(s, "Moc V2", "MocV2UIDFormatOptions", "MOC_SSC", null);
            string path = "Organisations/" + s.OrgId + "/MocV2";
            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteB, CategoryId = categoryId, StartTrigger = "Create", Checks = new JObject() }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST MocV2: " + TestEnv.Show(created));
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("DELETE FROM incident_sites WHERE incident_location_id = " + s.SiteB + " AND user_id = " + s.UserId, db).ExecuteNonQuery();

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { SiteId = new[] { s.SiteB }, PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success" && !list.Body["Data"].SelectTokens("$..Id").Any(), "POST MocV2/All: " + TestEnv.Show(list));
            foreach (var filter in new object[] { new { }, new { SiteId = new[] { s.SiteB } } })
            {
                var exported = await TestEnv.CallApi(HttpMethod.Post, path + "/Export", filter, s.Token);
                Assert.True((string)exported.Body?["Message"] == "No records found.", "POST MocV2/Export: " + TestEnv.Show(exported));
            }
        }
    }
}
