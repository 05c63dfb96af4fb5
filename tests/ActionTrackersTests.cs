/*
 * Runs one end-to-end test of the Action Trackers API for a freshly set-up organisation. It first
 * seeds a category and an ID format preference straight into MySQL, then drives the REST endpoints
 * through TestEnv.CallApi with the session's token. Each step is judged by the "Status" field of
 * the JSON body, and failure messages carry TestEnv.Show of the response. The id returned by the
 * create call feeds every later call, so the steps only work in this order; the delete is last
 * because every call after it would find no tracker.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ActionTrackersTests
    {
        // An action tracker is raised on a site through the organisation's workflow, read, listed, closed by an update,
        // printed to a PDF, exported to a file and deleted by a signed-in user with rights on Action Trackers; one
        // without a start trigger answers an error.
        [Fact]
        public async Task ActionTrackerIsRaisedClosedPrintedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("Action Trackers");
            int categoryId;
            using (var db = TestEnv.OpenDb())
            {
                // One batch adds a 'General' category for the Action Trackers module and replaces
                // the organisation's preference row with an ID format of At_SSC and a five-digit
                // serial joined by '/'. The DELETE keeps the org at a single preference row. The
                // INSERT statements return no result set, so ExecuteScalar reads the id from the
                // final SELECT.
                var cmd = new MySqlCommand(@"INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, configuration)
                    SELECT @org, id, 'General', 'GN', 1, '{""Sections"":[]}' FROM mimeto_modules WHERE name = 'Action Trackers' LIMIT 1;
                    DELETE FROM organisation_preferences WHERE org_id = @org; INSERT INTO organisation_preferences (org_id, page_flags)
                    VALUES (@org, '[{""ActionTrackerUidFormatOptions"":{""Attributes"":[""At_SSC"",""FiveDigitSerialNumber""],""Separator"":""/""}}]');
                    SELECT id FROM category_configurations WHERE organisation_id = @org LIMIT 1;", db);
                cmd.Parameters.AddWithValue("@org", s.OrgId);
                // If no category row exists, ExecuteScalar gives null and Convert.ToInt32 turns it
                // into 0, so the failure only shows at the POST below rather than here.
                categoryId = Convert.ToInt32(cmd.ExecuteScalar());
            }
            WorkflowRecordJob.AddWorkflow(s, "Action Trackers");
            string path = "Organisations/" + s.OrgId + "/Action-Trackers";
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Finding\",\"Type\":\"text\",\"Value\":\"Loose guard rail\"}]}]}");

            // The tracker is assigned to the session's own user, which is the user the
            // notification check after the close looks for; the same checks object is sent again
            // on the update.
            var created = await TestEnv.CallApi(HttpMethod.Post, path, new
            {
                SiteIds = new[] { s.SiteA },
                CategoryId = categoryId,
                StartTrigger = "Create",
                ActionTrackers = new[] { new { Description = "Fix the guard rail", Priority = 3, DueDate = DateTime.UtcNow.AddDays(7), AssignedTo = new[] { s.UserId }, Checks = checks } }
            }, s.Token);
            // The null-conditional turns a missing body into a failed comparison, so the assertion
            // message with the response is shown instead of a NullReferenceException.
            Assert.True((string)created.Body?["Status"] == "Success", "POST Action-Trackers: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["id"];

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET Action-Trackers/{id}: " + TestEnv.Show(read));
            Assert.Contains("Fix the guard rail", read.Body.ToString());
            // This is the ID built from the seeded format: the At_SSC part, which the test expects
            // as AT, then the '/' separator, then serial 1 padded to five digits, which gives
            // AT/00001 for the organisation's first tracker.
            Assert.Contains("AT/00001", read.Body.ToString());
            // The recursive path must match exactly one ActionTrackerState anywhere in the body,
            // because SelectToken throws when several tokens match; no match gives null and the
            // Equal fails.
            Assert.Equal("Open", (string)read.Body.SelectToken("$..ActionTrackerState"));

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST Action-Trackers/All: " + TestEnv.Show(list));
            // The type test skips Id tokens that are not integers, because the int cast would
            // otherwise throw on them before the match with the new id is tried.
            Assert.Contains(list.Body["Data"].SelectTokens("$..Id"), t => t.Type == JTokenType.Integer && (int)t == id);
            Assert.Contains("Set Up", list.Body.ToString());

            // Called before the update; the value 42 given here is the one the NotificationQueued
            // check after the update looks for.
            SafetyAlertsTests.NotifyOnClose(s, "Action Trackers", 42);
            // Sending Trigger "Close" is what moves the tracker to Closed, which the re-read below
            // asserts together with the new description.
            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new
            {
                SiteId = s.SiteA, CategoryId = categoryId, ReportedBy = s.UserId, Description = "Guard rail fixed", Priority = 2,
                Trigger = "Close", Comments = "fixed", AssignedTo = new[] { s.UserId }, Checks = checks
            }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT Action-Trackers/{id}: " + TestEnv.Show(closed));
            Assert.True(SafetyAlertsTests.NotificationQueued("action_trackers", 42, s.UserId), "no notification of action tracker " + id + " queued");
            var reread = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.Equal("Closed", (string)reread.Body.SelectToken("$..ActionTrackerState"));
            Assert.Contains("Guard rail fixed", reread.Body.ToString());

            // A GET on one tracker's Export route prints that tracker; the POST to Export further
            // down exports the list instead. Both answer with a FilePath relative to out/site
            // under TestEnv.Root.
            var printed = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id + "/Export", null, s.Token);
            Assert.True((string)printed.Body?["Status"] == "Success", "GET Action-Trackers/{id}/Export: " + TestEnv.Show(printed));
            // If the response has no FilePath, Path.Combine throws on the null part rather than
            // the assertion failing. The PDF check only reads the "%PDF" header, so reading the
            // binary file as text is enough.
            string pdfFile = Path.Combine(TestEnv.Root, "out", "site", (string)printed.Body.SelectToken("$..FilePath"));
            Assert.True(File.Exists(pdfFile) && File.ReadAllText(pdfFile).StartsWith("%PDF"), "no PDF at " + pdfFile);

            var exported = await TestEnv.CallApi(HttpMethod.Post, path + "/Export", new { }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST Action-Trackers/Export: " + TestEnv.Show(exported));
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", (string)exported.Body.SelectToken("$..FilePath"))), "no exported file");

            // Only Status is checked, so any answer that is not Success passes here, including a
            // response with no body.
            var noTrigger = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteIds = new[] { s.SiteA }, CategoryId = categoryId, StartTrigger = "" }, s.Token);
            Assert.NotEqual("Success", (string)noTrigger.Body?["Status"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Action-Trackers/{id}: " + TestEnv.Show(deleted));
            // After the delete, a read of the same id must no longer report Success.
            var gone = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
