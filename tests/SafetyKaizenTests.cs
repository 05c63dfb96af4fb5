/*
 * Takes one safety kaizen through create, read, list, site counts, update, export and delete over
 * the HTTP API, inside an OrgSetupSession organisation. Three organisation statuses and a
 * record-number format are first written into MySQL, because the create body needs an organisation
 * status id. One checks object serves as both the category configuration and the kaizen's answers.
 * The site counts are read twice to see the kaizen move from in progress to completed when its
 * status changes from Open to Validated. Every step after the create uses its id, so the order is
 * fixed.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SafetyKaizenTests
    {
        // A kaizen category is set up, a kaizen is raised in it, read, listed, changed, exported to a spreadsheet and
        // deleted by a signed-in user with rights on Safety Kaizen; a kaizen that is not there answers an error.
        [Fact]
        public async Task KaizenIsRaisedChangedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("Safety Kaizen");
            int open, validated;
            using (var db = TestEnv.OpenDb())
            {
                // One batch inserts Draft, Open and Validated at positions 1 to 3, replaces the
                // preference row with a SafetyKaizenUIDFormatOptions flag, and ends in a SELECT
                // for position 2, which is Open.
                var cmd = new MySqlCommand(@"INSERT INTO safety_kaizen_organisation_statuses (organisation_id, name, past_tense_name, position, status)
                    VALUES (@o, 'Draft', 'Drafted', 1, 1), (@o, 'Open', 'Opened', 2, 1), (@o, 'Validated', 'Validated', 3, 1);
                    DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@o, '[{""SafetyKaizenUIDFormatOptions"":{""Attributes"":[""SK"",""FiveDigitSerialNumber""],""Separator"":""/""}}]');
                    SELECT id FROM safety_kaizen_organisation_statuses WHERE organisation_id = @o AND position = 2;", db);
                cmd.Parameters.AddWithValue("@o", s.OrgId);
                // ExecuteScalar runs the whole batch and returns the first column of the first row
                // of the first result set. That is the closing SELECT, since the inserts and the
                // delete return no rows.
                open = System.Convert.ToInt32(cmd.ExecuteScalar());
                // Validated is looked up by position 3 in a separate command on the same
                // connection.
                validated = System.Convert.ToInt32(new MySqlCommand("SELECT id FROM safety_kaizen_organisation_statuses WHERE organisation_id = " + s.OrgId + " AND position = 3", db).ExecuteScalar());
            }
            string org = "Organisations/" + s.OrgId + "/";
            // One section with one text check. It is parsed once and sent both as the category's
            // Configuration and as the kaizen's SafetyKaizenChecks.
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Idea\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Idea\",\"Type\":\"text\",\"Value\":\"Guard the conveyor\"}]}]}");

            var category = await TestEnv.CallApi(HttpMethod.Post, org + "SafetyKaizen/Category", new { CategoryName = "Machine safety", SiteIds = new[] { s.SiteA }, Configuration = checks }, s.Token);
            Assert.True((string)category.Body?["Status"] == "Success", "POST SafetyKaizen/Category: " + TestEnv.Show(category));
            int categoryId = (int)category.Body["Data"]["SafetyKaizenCategoryId"];

            // OrganisationId and SiteId travel in the body as well as the organisation in the
            // route. The status is Open, which the first counts check depends on.
            var kaizen = new { OrganisationId = s.OrgId, SiteId = s.SiteA, Location = "Line 2", DepartmentId = 1, CategoryId = categoryId, SafetyKaizenStatusId = open, SafetyKaizenChecks = checks, Description = "Guard the conveyor" };
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "SafetyKaizen", kaizen, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST SafetyKaizen: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "SafetyKaizen/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET SafetyKaizen: " + TestEnv.Show(read));
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "SafetyKaizenList", new { PageNumber = 1, PageSize = 10 }, s.Token);
            // $..Id walks every Id at any depth under Data; the assertion passes if any of them
            // equals the new kaizen's id.
            Assert.Contains(list.Body["Data"].SelectTokens("$..Id"), t => (int)t == id);
            var counts = await TestEnv.CallApi(HttpMethod.Get, org + "SafetyKaizen/Site/" + s.SiteA + "/Counts", null, s.Token);
            // With the status Open, the site's InProgressSafetyKaizen count must be exactly 1, so
            // the site must hold no other open kaizen.
            Assert.True((int?)counts.Body?.SelectToken("$..InProgressSafetyKaizen") == 1, "GET Counts (open): " + TestEnv.Show(counts));

            // The update repeats every field and adds SafetyKaizenId. It changes the location, the
            // description and the status, now Validated.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "SafetyKaizen/" + id,
                new { OrganisationId = s.OrgId, SafetyKaizenId = id, SiteId = s.SiteA, Location = "Line 3", DepartmentId = 1, CategoryId = categoryId, SafetyKaizenStatusId = validated, SafetyKaizenChecks = checks, Description = "Guard both conveyors" }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT SafetyKaizen: " + TestEnv.Show(changed));
            Assert.Contains("Guard both conveyors", (await TestEnv.CallApi(HttpMethod.Get, org + "SafetyKaizen/" + id, null, s.Token)).Body.ToString());
            counts = await TestEnv.CallApi(HttpMethod.Get, org + "SafetyKaizen/Site/" + s.SiteA + "/Counts", null, s.Token);
            // After the move to Validated, the same site must report CompletedSafetyKaizen as 1.
            Assert.True((int?)counts.Body?.SelectToken("$..CompletedSafetyKaizen") == 1, "GET Counts (validated): " + TestEnv.Show(counts));

            // The export body names the columns to write instead of a page. The returned FilePath
            // is resolved under TestEnv.Root/out/site.
            var exported = await TestEnv.CallApi(HttpMethod.Post, org + "SafetyKaizen/Export", new { Column = new[] { "Uid", "SiteName", "Description" } }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST SafetyKaizen/Export: " + TestEnv.Show(exported));
            string file = (string)exported.Body.SelectToken("$..FilePath");
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "no exported file " + file);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "SafetyKaizen/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE SafetyKaizen: " + TestEnv.Show(deleted));
            // Only a non-Success Status is required after the delete.
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "SafetyKaizen/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
