/*
 * Integration tests drive the Divisions endpoints over HTTP against a live database. Each test
 * builds a session, writes licensing rows straight into MySQL, and then checks the API's answers
 * and, where needed, files written under TestEnv.Root. The first test takes a division through
 * create, read, list, rename, tracked history, export and delete, and checks the refusals along
 * the way. The second sends an update that fails partway, then reads the division back to show
 * that none of the change stayed. Both tests depend on the seeded invoice and package being in
 * place before any API call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class DivisionsTests
    {
        // The owner of a licensed organisation (an invoice running today, its package allowing ten incident types) creates
        // a division (incident type) on a site, with an escalation that notifies the assignee by push and e-mail, lists,
        // reads and renames it (the change shows in its tracked history),
        // exports the divisions to a file and deletes the division; a division without a name and a second one of the
        // same name are refused.
        [Fact]
        public async Task DivisionIsCreatedChangedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("Setup", "Tickets");
            int ticketsModule;
            using (var db = TestEnv.OpenDb())
            {
                // This is one multi-statement batch, so the order matters. @p keeps the package id
                // for the feature and invoice rows. The final UPDATE's LAST_INSERT_ID() is the
                // invoice's, because that insert runs last. The invoice runs from 30 days before
                // to 335 days after today (UTC), so it is current when the test runs.
                new MySqlCommand("UPDATE user_organisation SET role_id = 2, status = 1, verification_status = 1 WHERE user_id = " + s.UserId + " AND organisation_id = " + s.OrgId + "; " +
                                 "INSERT INTO packages (name) VALUES ('Divisions " + s.OrgId + "'); SET @p = LAST_INSERT_ID(); " +
                                 "INSERT INTO package_features (package_id, feature_id, feature_threshold, enabled) VALUES (@p, 3, '10', 1); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", @p, UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1); " +
                                 "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId, db).ExecuteNonQuery();
                // The Tickets module id is needed later to query TrackHistory, which filters
                // history rows by module.
                ticketsModule = Convert.ToInt32(new MySqlCommand("SELECT id FROM mimeto_modules WHERE name = 'Tickets' LIMIT 1", db).ExecuteScalar());
            }
            string org = "Organisations/" + s.OrgId + "/Divisions";

            // Days = 1 and there are no extra notifier users, so the escalation relies on
            // AssignedToNotification alone.
            var escalation = new { Days = 1, NotificationTypeIds = new[] { "1", "2" }, NotifierUserIds = new int[0], AssignedToNotification = true };
            var created = await TestEnv.CallApi(HttpMethod.Post, org, new { DivisionName = "Electrical", Sites = new[] { s.SiteA }, EscalateConfig = new[] { escalation } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Divisions: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Division"]["Id"];
            // A non-empty Escalates list shows that the escalation was saved with the division,
            // not just accepted by the POST.
            Assert.NotEmpty((await TestEnv.CallApi(HttpMethod.Get, org + "/" + id, null, s.Token)).Body["Data"]["Division"]["Escalates"]);
            // The two refusals report in different places: the empty name returns its message
            // under Data.Message, while the duplicate name is identified by a top-level ErrorCode.
            Assert.Equal("DivisionName is required.", (string)(await TestEnv.CallApi(HttpMethod.Post, org, new { DivisionName = "", Sites = new[] { s.SiteA } }, s.Token)).Body["Data"]["Message"]);
            Assert.Equal("DivisionAlreadyExists", (string)(await TestEnv.CallApi(HttpMethod.Post, org, new { DivisionName = "Electrical", Sites = new[] { s.SiteA } }, s.Token)).Body["ErrorCode"]);

            var list = await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token);
            Assert.Contains(list.Body["Data"]["Divisions"], d => (int)d["Id"] == id);
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/" + id, new { Id = id, DivisionName = "Electrical Works", Sites = new[] { s.SiteA } }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Divisions/{id}: " + TestEnv.Show(changed));
            // Reading the division again confirms that the new name was stored, not only echoed
            // back by the PUT.
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/" + id, null, s.Token);
            Assert.Equal("Electrical Works", (string)read.Body["Data"]["Division"]["DivisionName"]);
            // History comes from the organisation-wide TrackHistory endpoint, keyed by
            // organisation, module, entity id and the entity type string "Division". The rename
            // must appear in one of its comments.
            var tracked = await TestEnv.CallApi(HttpMethod.Post, "TrackHistory", new { OrganisationId = s.OrgId, ModuleId = ticketsModule, EntityId = id, EntityType = "Division" }, s.Token);
            Assert.Contains(tracked.Body["Data"], h => ((string)h["Comments"]).Contains("Electrical Works"));

            // The export is posted outside the organisation route. The organisation is named in an
            // OrgId array, and Export=true is the query flag.
            var export = await TestEnv.CallApi(HttpMethod.Post, "Divisions?Export=true", new { OrgId = new[] { s.OrgId } }, s.Token);
            // SelectToken gives null instead of throwing when the path is absent, so the next
            // assertion can print the whole response.
            string file = (string)export.Body.SelectToken("$.Data.ExportResponse.FilePath");
            Assert.True(file != null, "POST Divisions (export): " + TestEnv.Show(export));
            // The returned path is relative to TestEnv.Root/out/site, and the exported file there
            // must hold the renamed division.
            Assert.Contains("Electrical Works", File.ReadAllText(Path.Combine(TestEnv.Root, "out", "site", file)));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Divisions/{id}: " + TestEnv.Show(deleted));
            // Listing again after the delete must no longer include the id.
            Assert.DoesNotContain((await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token)).Body["Data"]["Divisions"], d => (int)d["Id"] == id);
        }

        // A change refused partway (a multiple-choice question whose thirty options do not fit the options column) answers
        // an error and leaves the division as it was: the name written before the refusal is rolled back with it.
        [Fact]
        public async Task RefusedChangeLeavesDivisionUnchanged()
        {
            // The licence seeding is the same as in the first test. The Tickets module id is not
            // looked up here because no history is read.
            var s = OrgSetupSession.Create("Setup", "Tickets");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE user_organisation SET role_id = 2, status = 1, verification_status = 1 WHERE user_id = " + s.UserId + " AND organisation_id = " + s.OrgId + "; " +
                                 "INSERT INTO packages (name) VALUES ('Divisions " + s.OrgId + "'); SET @p = LAST_INSERT_ID(); " +
                                 "INSERT INTO package_features (package_id, feature_id, feature_threshold, enabled) VALUES (@p, 3, '10', 1); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", @p, UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1); " +
                                 "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId, db).ExecuteNonQuery();
            string org = "Organisations/" + s.OrgId + "/Divisions";
            var created = await TestEnv.CallApi(HttpMethod.Post, org, new { DivisionName = "Electrical", Sites = new[] { s.SiteA } }, s.Token);
            int id = (int)created.Body["Data"]["Division"]["Id"];

            // The thirty options, "Area number 1" to "Area number 30", come to 9 × 13 + 21 × 14 =
            // 411 characters before any separators.
            var question = new { Question = "Which area?", QuestionType = 2, CheckListType = 1, Options = Enumerable.Range(1, 30).Select(i => "Area number " + i).ToArray() };
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/" + id, new { Id = id, DivisionName = "Electrical Works", Sites = new[] { s.SiteA }, CheckLists = new[] { question } }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Error", "PUT Divisions/{id} (options too long): " + TestEnv.Show(changed));
            // Reading back "Electrical" shows that the rename sent together with the options did
            // not survive the refusal.
            Assert.Equal("Electrical", (string)(await TestEnv.CallApi(HttpMethod.Get, org + "/" + id, null, s.Token)).Body["Data"]["Division"]["DivisionName"]);
        }
    }
}
