/*
 * Checks three record-history routes for one organisation. A department is created and renamed
 * through the API so that AuditLog has an update to report, and comments are posted against a
 * record. A history row with an attachment is then written straight to MySQL and read back through
 * TrackHistory, with the last inserted id tying the attachment to its row.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AuditLogTests
    {
        // A department renamed through its route shows the change in its audit log; a comment is saved against a record
        // (a blank one and an unknown organisation are refused), and a record's history is read back with the files kept
        // on its history rows.
        [Fact]
        public async Task AuditLogAndCommentsAreReadBack()
        {
            var s = OrgSetupSession.Create("Departments");
            string org = "Organisations/" + s.OrgId;
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Department", new { DepartmentName = "Stores", SiteIds = new[] { s.SiteA } }, s.Token);
            // The create answer nests the new department under a lower-case "department" key.
            int id = (int)created.Body["Data"]["department"]["Id"];
            await TestEnv.CallApi(HttpMethod.Put, org + "/Department", new { DepartmentId = id, DepartmentName = "Warehouse", SiteIds = new[] { s.SiteA } }, s.Token);

            var log = await TestEnv.CallApi(HttpMethod.Get, "AuditLog?EntityTypeId=17&EntityId=" + id, null, s.Token);
            Assert.True((string)log.Body?["Status"] == "Success", "GET AuditLog: " + TestEnv.Show(log));
            // The update must be listed with a field change whose path is DepartmentName and whose
            // new value is Warehouse.
            Assert.Contains(log.Body["Data"], e => (string)e["ChangeType"] == "Updated"
                && e["Changes"]["Modified"].Any(m => (string)m["Path"] == "DepartmentName" && (string)m["NewValue"] == "Warehouse"));
            // Without EntityTypeId and EntityId, the route answers 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Get, "AuditLog", null, s.Token)).Status);

            var comment = await TestEnv.CallApi(HttpMethod.Post, "Comments", new { OrganisationId = s.OrgId, ModuleId = 5, EntityId = 11, EntityType = "Incident", Comment = "Area cordoned off" }, s.Token);
            Assert.True((string)comment.Body?["Status"] == "Success", "POST Comments: " + TestEnv.Show(comment));
            var blank = await TestEnv.CallApi(HttpMethod.Post, "Comments", new { OrganisationId = s.OrgId, ModuleId = 5, EntityId = 11, EntityType = "Incident", Comment = "" }, s.Token);
            // An empty comment answers with the status Error, not Fail.
            Assert.Equal("Error", (string)blank.Body["Status"]);
            var noOrg = await TestEnv.CallApi(HttpMethod.Post, "Comments", new { OrganisationId = 0, ModuleId = 5, EntityId = 11, EntityType = "Incident", Comment = "x" }, s.Token);
            Assert.Equal("No Organisation found for given orgId", (string)noOrg.Body["Message"]);

            using (var db = TestEnv.OpenDb())
            {
                // The insert and SELECT LAST_INSERT_ID() run as one command on one connection, so
                // the id read back is this history row's.
                int historyId = Convert.ToInt32(new MySqlCommand("INSERT INTO audit_log_history (module_id, entity_id, entity_type, organisation_id, comments, created_by, created_on, status) " +
                    "VALUES (5, 11, 'Incident', " + s.OrgId + ", 'Closed after review', " + s.UserId + ", UTC_TIMESTAMP(), 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // The attachment points at the history row through entity_id, with the entity_type
                // value 38 under which TrackHistory returns it.
                new MySqlCommand("INSERT INTO attachments (entity_id, entity_type, path, file_name, attachment_type, created) VALUES (" + historyId + ", 38, 'files/review.jpg', 'review.jpg', 'Image', UTC_TIMESTAMP())", db).ExecuteNonQuery();
            }
            var history = await TestEnv.CallApi(HttpMethod.Post, "TrackHistory", new { OrganisationId = s.OrgId, ModuleId = 5, EntityId = 11, EntityType = "Incident" }, s.Token);
            Assert.True((string)history.Body?["Status"] == "Success", "POST TrackHistory: " + TestEnv.Show(history));
            // Single fails unless exactly one history row matches the organisation, module, entity
            // id and entity type that were sent.
            var row = history.Body["Data"].Single();
            Assert.Equal("Closed after review", (string)row["Comments"]);
            Assert.Equal("review.jpg", (string)row["Attachments"].Single()["FileName"]);
        }
    }
}
