/*
 * Drives the management-of-change API end to end as one signed-in user and checks its answers, the
 * rows written straight into MySQL and the files the service leaves on disk. The setup block
 * writes statuses, a UID format, a department and the user's site access before any call, because
 * creating, commenting on and counting requests depend on them. Later steps reuse ids read from
 * earlier answers (the category id, the request id and uid, the clarification id), so the calls
 * must run in the order written. Apart from the unknown type, the extra requests are raised only
 * after the count check.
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
    /// <summary>
    /// Needs the API, the MySQL database behind it and the notification spool folder, all reached
    /// through TestEnv.
    /// </summary>
    public class MocTests
    {
        // A management-of-change request is raised in a new MOC type for an approver (the approvers' notice goes to the
        // queue), listed, counted for the organisation's date (sent as UTC), read, sent back for clarification, changed with
        // the clarification answered, approved, exported to a spreadsheet and deleted by a signed-in user with MOC rights; a
        // request of an unknown type answers an error.
        [Fact]
        public async Task MocIsRaisedClarifiedApprovedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("MOC");
            // Ids of the positions 2, 4 and 5 statuses, and of the department created below.
            int submitted, clarify, approved, department;
            using (var db = TestEnv.OpenDb())
            {
                // One batched command: five active statuses at positions 2 to 6, the
                // organisation's preferences replaced with a UID format of MOC type short code and
                // five-digit serial joined by "/", and the user given site A.
                var cmd = new MySqlCommand(@"INSERT INTO moc_organisation_statuses (organisation_id, name, past_tense_name, position, status)
                    VALUES (@o, 'Submit', 'Submitted', 2, 1), (@o, 'Assign', 'Assigned', 3, 1), (@o, 'Clarify', 'Sent for clarification', 4, 1),
                           (@o, 'Approve', 'Approved', 5, 1), (@o, 'Cancel', 'Cancelled', 6, 1);
                    DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@o, '[{""MocUIDFormatOptions"":{""Attributes"":[""MocTypeShortCode"",""FiveDigitSerialNumber""],""Separator"":""/""}}]');
                    INSERT INTO incident_sites (incident_location_id, user_id) VALUES (@site, @u);", db);
                // The same parameters serve every statement in the batch.
                cmd.Parameters.AddWithValue("@o", s.OrgId);
                cmd.Parameters.AddWithValue("@site", s.SiteA);
                cmd.Parameters.AddWithValue("@u", s.UserId);
                cmd.ExecuteNonQuery();
                // LAST_INSERT_ID runs in the same command and on the same connection as the
                // INSERT, so it returns the new department's id.
                department = Convert.ToInt32(new MySqlCommand("INSERT INTO departments (name, organisation_id, status) VALUES ('Operations', " + s.OrgId + ", 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // Looks up a status id by its position within this organisation; it captures db,
                // so it is only called inside this using block. A position with no row gives a
                // null scalar, which Convert.ToInt32 turns into 0.
                Func<int, int> status = p => Convert.ToInt32(new MySqlCommand("SELECT id FROM moc_organisation_statuses WHERE organisation_id = " + s.OrgId + " AND position = " + p, db).ExecuteScalar());
                submitted = status(2); clarify = status(4); approved = status(5);
            }
            string org = "Organisations/" + s.OrgId + "/";

            // The statuses inserted above must come back from the API, checked through the
            // position 4 past-tense name.
            var statuses = await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/Statuses", null, s.Token);
            Assert.True(statuses.Body?.ToString().Contains("Sent for clarification") == true, "GET Statuses: " + TestEnv.Show(statuses));

            // The MOC type's configuration: one Impact section with an empty text check.
            var config = JObject.Parse("{\"Sections\":[{\"SectionName\":\"Impact\",\"Checks\":[{\"Id\":1,\"Check\":\"Affects safety\",\"Type\":\"text\",\"Value\":\"\"}]}]}");
            var type = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange/Category",
                new { CategoryName = "Plant change", SiteIds = new[] { s.SiteA }, Configuration = config }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST Category: " + TestEnv.Show(type));
            // This answer names the new id "categoryId", in lower camel case, unlike the "Id" the
            // request answers use.
            int categoryId = (int)type.Body["Data"]["categoryId"];

            // The request's own checks fill in the configured "Affects safety" check with "No".
            var checks = JObject.Parse("{\"Sections\":[{\"SectionName\":\"Impact\",\"Checks\":[{\"Id\":1,\"Check\":\"Affects safety\",\"Type\":\"text\",\"Value\":\"No\"}]}]}");
            // Adding 1000 to the new category id points at a type this organisation lacks; the
            // empty approver list is sent with it.
            var unknownType = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = department, CategoryId = categoryId + 1000, MocStatusId = submitted, MocChecks = checks,
                Approvers = new object[0]
            }, s.Token);
            Assert.True((string)unknownType.Body?["Status"] == "Error" && unknownType.Body.ToString().Contains("Invalid CategoryId"), "POST MOC of an unknown type: " + TestEnv.Show(unknownType));

            // A valid request with one approver, the user themself at sequence 0 and level 0, due
            // ten days from now.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, Location = "Pump house", DepartmentId = department, CategoryId = categoryId, MocStatusId = submitted,
                MocChecks = checks, Description = "New feed pump", DueDate = DateTime.UtcNow.AddDays(10),
                Approvers = new[] { new { UserId = s.UserId, Sequence = 0, ApproverLevel = 0 } }
            }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST ManagementOfChange: " + TestEnv.Show(created));
            // Id drives the later calls; Uid is the formatted number looked for in the spool, the
            // list and the export.
            int id = (int)created.Body["Data"]["Id"];
            string uid = (string)created.Body["Data"]["Uid"];

            // Notices are found as files under a "notifications" folder in the spool directory,
            // which falls back to a fixed temp folder when NSQ_SPOOL_DIR is unset.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // Every .msg file below the folder is read. A file that cannot be read counts as no
            // match, and matching on this uid as well as the event name stops another request's
            // notice from passing the check.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = File.ReadAllText(f); return t.Contains("NOTIFICATION_FOR_MOC_CREATION") && t.Contains(uid); } catch (IOException) { return false; } });
            Assert.True(queued, "no NOTIFICATION_FOR_MOC_CREATION event for " + uid + " under " + spool);

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChangeList", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            // The new request must show up on the first page of ten.
            Assert.True(list.Body?.ToString().Contains(uid) == true, "POST ManagementOfChangeList: " + TestEnv.Show(list));
            // Today's date is taken in the Asia/Kolkata zone and then sent with a UTC marker. At
            // 20:00 UTC, for example, that zone is already at 01:30 the next day, so the sent date
            // is the next day.
            string today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Asia/Kolkata").ToString("yyyy-MM-dd");
            // From and to are the same midnight, so the count covers that one day.
            var counted = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChangeList/Counts", new { SiteIds = new[] { s.SiteA }, FromDate = today + "T00:00:00Z", ToDate = today + "T00:00:00Z" }, s.Token);
            // A total of 1 holds because this count runs before the other requests below are
            // raised.
            Assert.True((string)counted.Body?["Status"] == "Success" && (int?)counted.Body.SelectToken("$.Data.TotalMocAggregated") == 1, "POST ManagementOfChangeList/Counts with UTC dates: " + TestEnv.Show(counted));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success" && read.Body.ToString().Contains("Affects safety"), "GET ManagementOfChange: " + TestEnv.Show(read));

            // A comment carrying the clarify status sends the request back, which should create a
            // clarification entry.
            var ask = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange/" + id + "/Comment", new { Comment = "Which pump model?", StatusId = clarify }, s.Token);
            Assert.True((string)ask.Body?["Status"] == "Success", "POST Comment (clarification): " + TestEnv.Show(ask));
            var asked = await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/" + id, null, s.Token);
            // The first clarification's id is needed so the update below can answer it.
            int clarificationId = (int)asked.Body["Data"]["MocClarifications"][0]["Id"];

            // Another request's change that answers this request's clarification is refused.
            var other = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = department, CategoryId = categoryId, MocStatusId = submitted, MocChecks = checks,
                Description = "Spare pump", Approvers = new[] { new { UserId = s.UserId, Sequence = 0, ApproverLevel = 0 } }
            }, s.Token);
            // Tries to answer the first request's clarification through the second request's
            // update.
            var foreign = await TestEnv.CallApi(HttpMethod.Put, org + "ManagementOfChange/" + (int?)other.Body?.SelectToken("$.Data.Id"), new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = department, CategoryId = categoryId, MocChecks = checks, Description = "Spare pump",
                Approvers = new[] { new { UserId = s.UserId, Sequence = 0, ApproverLevel = 0 } },
                ClarificationRequest = new[] { new { ClarificationId = clarificationId, Comment = "Spare pump answer" } }
            }, s.Token);
            Assert.True((string)foreign.Body?["Status"] == "Error", "PUT another MOC with this MOC's clarification: " + TestEnv.Show(foreign));

            // A body that names another customer's organisation raises the request in the organisation of the route.
            var elsewhere = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange", new
            {
                OrganisationId = OrgSetupSession.Create().OrgId, SiteId = s.SiteA, DepartmentId = department, CategoryId = categoryId, MocStatusId = submitted,
                MocChecks = checks, Description = "Relief valve", Approvers = new[] { new { UserId = s.UserId, Sequence = 0, ApproverLevel = 0 } }
            }, s.Token);
            // The answer's OrganisationId must equal the route's organisation, not the one named
            // in the body.
            Assert.True((string)elsewhere.Body?["Status"] == "Success" && (int?)elsewhere.Body.SelectToken("$.Data.OrganisationId") == s.OrgId,
                "POST ManagementOfChange naming another organisation: " + TestEnv.Show(elsewhere));

            // Changes the location and description and answers the clarification by its id.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "ManagementOfChange/" + id, new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, Location = "Pump house, bay 2", DepartmentId = department, CategoryId = categoryId, MocChecks = checks,
                Description = "New feed pump, model FP-20",
                Approvers = new[] { new { UserId = s.UserId, Sequence = 0, ApproverLevel = 0 } },
                ClarificationRequest = new[] { new { ClarificationId = clarificationId, Comment = "Model FP-20" } }
            }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT ManagementOfChange: " + TestEnv.Show(changed));
            var reread = await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/" + id, null, s.Token);
            // The new location and the clarification answer must both come back on a fresh read.
            Assert.True(reread.Body?.ToString().Contains("bay 2") == true && reread.Body.ToString().Contains("Model FP-20"), "GET after PUT: " + TestEnv.Show(reread));

            // A comment with the approved status moves the request on; the history must then
            // record "Approved".
            var approve = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange/" + id + "/Comment", new { Comment = "Fine", StatusId = approved }, s.Token);
            Assert.True((string)approve.Body?["Status"] == "Success", "POST Comment (approve): " + TestEnv.Show(approve));
            var history = await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/" + id + "/MocHistory?PageNumber=1&PageLimit=10", null, s.Token);
            Assert.True(history.Body?.ToString().Contains("Status has been updated to Approved") == true, "GET MocHistory: " + TestEnv.Show(history));

            // Only three columns are asked for, for the requests at site A.
            var export = await TestEnv.CallApi(HttpMethod.Post, org + "ManagementOfChange/Export", new { SiteIds = new[] { s.SiteA }, Column = new[] { "Uid", "Site", "Status" } }, s.Token);
            // Each step of the path is null-safe, so a failed answer reaches the assert below
            // instead of throwing here.
            string path = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(path != null, "POST Export: " + TestEnv.Show(export));
            // The returned path is relative to the out/site folder under TestEnv.Root, and the
            // file there must be non-empty.
            var file = new FileInfo(Path.Combine(TestEnv.Root, "out", "site", path));
            Assert.True(file.Exists && file.Length > 0, "no exported file at " + file.FullName);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "ManagementOfChange/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE ManagementOfChange: " + TestEnv.Show(deleted));
            // Once deleted, reading the request by its id answers Error.
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/" + id, null, s.Token);
            Assert.True((string)gone.Body?["Status"] == "Error", "GET after DELETE: " + TestEnv.Show(gone));
        }
    }
}
