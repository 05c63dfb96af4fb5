/*
 * Runs one organisation's inspection routes over HTTP after writing statuses, page flags and, for
 * the counts test, inspection rows straight into MySQL. The first test carries one inspection type
 * and one inspection through create, change, read, export and delete. Each step reuses ids and the
 * Uid read from earlier answers, so the steps must stay in this order. The second test checks a
 * site's due-today count against an inspection row whose due time falls later in the requested
 * day.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class InspectionsTests
    {
        // An inspection type is set up and changed, an inspection of it is raised for an assignee (the assignment goes to
        // the queue), read, listed, its checks and details changed with a comment and a file, exported to a spreadsheet
        // and a PDF, and deleted with its type by a signed-in user with rights on Inspections; an unknown type is refused.
        [Fact]
        public async Task InspectionIsRaisedChangedExportedAndDeleted()
        {
            // The session has rights on Inspections only. open and completed are filled from the
            // database below.
            var s = OrgSetupSession.Create("Inspections");
            int open, completed;
            using (var db = TestEnv.OpenDb())
            {
                // One statement adds the Open and Completed statuses, then replaces the
                // preferences with a single UID format using "/" as separator. The later check
                // that the Uid starts with "I/" relies on this format.
                var cmd = new MySqlCommand(@"INSERT INTO inspection_statuses (organisation_id, name, past_tense_name, position, status)
                    VALUES (@o, 'Open', 'Opened', 1, 1), (@o, 'Completed', 'Completed', 2, 1);
                    DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@o, '[{""InspectionUIDFormatOptions"":{""Attributes"":[""I_SSC"",""InspectionTypeShortCode"",""FiveDigitSerialNumber""],""Separator"":""/""}}]');", db);
                cmd.Parameters.AddWithValue("@o", s.OrgId);
                cmd.ExecuteNonQuery();
                // The ids are read back by position, because LAST_INSERT_ID after a multi-row
                // insert gives only the first row's id.
                open = Convert.ToInt32(new MySqlCommand("SELECT id FROM inspection_statuses WHERE organisation_id = " + s.OrgId + " AND position = 1", db).ExecuteScalar());
                completed = Convert.ToInt32(new MySqlCommand("SELECT id FROM inspection_statuses WHERE organisation_id = " + s.OrgId + " AND position = 2", db).ExecuteScalar());
            }
            string org = "Organisations/" + s.OrgId + "/";
            // checks builds the same one-check section holding the given value. The type gets an
            // empty value, the inspection "Low" and the later change "Refilled", and the reread
            // looks for the last of these.
            Func<string, JObject> checks = value => JObject.Parse("{\"Sections\":[{\"SectionName\":\"Extinguisher\",\"Checks\":[{\"Check\":\"Pressure\",\"Type\":\"text\",\"Value\":\"" + value + "\"}]}]}");

            // The type is published, monthly, based on Asset and assigned to site A, with the
            // empty-valued checks as its Config.
            var type = await TestEnv.CallApi(HttpMethod.Post, org + "InspectionType", new
            {
                InspectionTypeName = "Fire extinguisher", Frequency = "Monthly", SiteIds = new[] { s.SiteA }, Config = checks(""), SaveStatus = "Published", InspectionBasedOn = "Asset"
            }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST InspectionType: " + TestEnv.Show(type));
            // The type's id is read from Data.InspectionTypeId, and the rename, the inspection and
            // the final delete all use it.
            int typeId = (int)type.Body["Data"]["InspectionTypeId"];
            // The rename sends no Config. The listing and the dropdown below must both show the
            // new name.
            var renamed = await TestEnv.CallApi(HttpMethod.Put, org + "InspectionType/" + typeId, new
            {
                InspectionTypeName = "Fire extinguisher check", Frequency = "Monthly", SiteIds = new[] { s.SiteA }, SaveStatus = "Published"
            }, s.Token);
            Assert.True((string)renamed.Body?["Status"] == "Success", "PUT InspectionType: " + TestEnv.Show(renamed));
            // The type listing uses the singular "Organisation/" prefix and takes its page limit
            // from the query string.
            var types = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/InspectionType/All?PageLimit=10", null, s.Token);
            Assert.True(types.Body?.ToString().Contains("Fire extinguisher check") == true, "GET InspectionType/All: " + TestEnv.Show(types));
            // The dropdown is filtered to site A, which is the site the type is assigned to.
            var dropDown = await TestEnv.CallApi(HttpMethod.Get, org + "InspectionTypeDropDown?SiteIds=" + s.SiteA, null, s.Token);
            Assert.True(dropDown.Body?.ToString().Contains("Fire extinguisher check") == true, "GET InspectionTypeDropDown?SiteIds=: " + TestEnv.Show(dropDown));

            // typeId plus 1000 is expected not to exist, so the create must answer Status Error.
            var unknown = await TestEnv.CallApi(HttpMethod.Post, org + "Inspection", new { InspectionTypeId = typeId + 1000, OrganisationId = s.OrgId, SiteId = s.SiteA }, s.Token);
            Assert.True((string)unknown.Body?["Status"] == "Error", "POST Inspection of an unknown type: " + TestEnv.Show(unknown));

            // The inspection is assigned to the signed-in user, and the queued assignment event is
            // searched for below.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "Inspection", new
            {
                InspectionTypeId = typeId, OrganisationId = s.OrgId, SiteId = s.SiteA, InspectionName = "Stores extinguisher", InspectionStatusId = open,
                InspectionChecks = checks("Low"), AssignedToUser = new[] { s.UserId }
            }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Inspection: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            string uid = (string)created.Body["Data"]["Uid"];
            // The Uid both starts with the format's "I/" prefix and identifies the event in the
            // spool and the row in the list.
            Assert.StartsWith("I/", uid);

            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // Any readable .msg file that contains both the event name and the Uid counts as a
            // match. Files that throw an IOException are treated as non-matches.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = File.ReadAllText(f); return t.Contains("NOTIFICATION_FOR_INSPECTION_ASSIGNEES") && t.Contains(uid); } catch (IOException) { return false; } });
            Assert.True(queued, "no NOTIFICATION_FOR_INSPECTION_ASSIGNEES event for " + uid + " under " + spool);

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "Inspection/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success" && read.Body.ToString().Contains("Stores extinguisher"), "GET Inspection: " + TestEnv.Show(read));
            // The inspections list is a POST, here with PageNumber 0 and a limit of 10, and it
            // must contain the Uid.
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "Inspections", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            Assert.True(list.Body?.ToString().Contains(uid) == true, "POST Inspections: " + TestEnv.Show(list));

            // The checks are changed through their own route, replacing "Low" with "Refilled".
            var checked_ = await TestEnv.CallApi(HttpMethod.Put, org + "Inspection/" + id + "/Checks", new { InspectionChecks = checks("Refilled") }, s.Token);
            Assert.True((string)checked_.Body?["Status"] == "Success", "PUT Inspection/Checks: " + TestEnv.Show(checked_));
            // A factory for a multipart body. One part named Request holds JSON with the Completed
            // status, a location and a comment, and another part named file carries the fixed
            // bytes under the name gauge.png.
            Func<HttpContent> form = () => new MultipartFormDataContent
            {
                { new StringContent(JsonConvert.SerializeObject(new { InspectionStatusId = completed, Location = "Stores, bay 4", Comments = "Extinguisher refilled" })), "Request" },
                { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }), "file", "gauge.png" }
            };
            // This change goes to the singular "Organisation/" route. It moves the inspection to
            // Completed, adds the comment and attaches the file.
            var changed = await TestEnv.CallApi(HttpMethod.Put, "Organisation/" + s.OrgId + "/Inspection/" + id, form, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Organisation/Inspection: " + TestEnv.Show(changed));
            // The reread must show the new check value, the location and the file name. The
            // failure message shows at most 1500 characters of it.
            var reread = (await TestEnv.CallApi(HttpMethod.Get, org + "Inspection/" + id, null, s.Token)).Body.ToString();
            Assert.True(reread.Contains("Refilled") && reread.Contains("Stores, bay 4") && reread.Contains("gauge"), "GET Inspection after the change: " + reread.Substring(0, Math.Min(reread.Length, 1500)));
            var comments = await TestEnv.CallApi(HttpMethod.Get, org + "Inspection/" + id + "/Comments", null, s.Token);
            Assert.True(comments.Body?.ToString().Contains("Extinguisher refilled") == true, "GET Inspection/Comments: " + TestEnv.Show(comments));

            var exported = await TestEnv.CallApi(HttpMethod.Post, org + "Inspections/Export", new { Column = new[] { "Uid", "Name", "InspectionStatus" } }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST Inspections/Export: " + TestEnv.Show(exported));
            // "$..FilePath" finds FilePath at whatever depth it sits in the export answer.
            string sheet = (string)exported.Body.SelectToken("$..FilePath");
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", sheet)), "no exported file " + sheet);
            // The PDF is a GET on Inspection/{id}/Export, and the file it names must exist and be
            // longer than zero bytes.
            var pdf = await TestEnv.CallApi(HttpMethod.Get, org + "Inspection/" + id + "/Export", null, s.Token);
            Assert.True((string)pdf.Body?["Status"] == "Success", "GET Inspection/Export: " + TestEnv.Show(pdf));
            string pdfFile = Path.Combine(TestEnv.Root, "out", "site", (string)pdf.Body.SelectToken("$..FilePath"));
            Assert.True(File.Exists(pdfFile) && new FileInfo(pdfFile).Length > 0, "no PDF " + pdfFile);

            // The inspection is deleted before its type. After that, reading the inspection must
            // answer anything but Success.
            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "Inspection/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Inspection: " + TestEnv.Show(deleted));
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Get, org + "Inspection/" + id, null, s.Token)).Body?["Status"]);
            var typeDeleted = await TestEnv.CallApi(HttpMethod.Delete, org + "InspectionType/" + typeId, null, s.Token);
            Assert.True((string)typeDeleted.Body?["Status"] == "Success", "DELETE InspectionType: " + TestEnv.Show(typeDeleted));
        }

        // A site's dashboard counts for a given day count an open inspection due at any time of that day as due today.
        [Fact]
        public async Task SiteCountsCountAnInspectionDueLaterThatDay()
        {
            var s = OrgSetupSession.Create("Inspections");
            using (var db = TestEnv.OpenDb())
            {
                // SET @st stores the status id before the next insert changes LAST_INSERT_ID().
                // The view row then takes LAST_INSERT_ID(), which by then is the new inspection's
                // id. Both rows carry the same due time of 10:00.
                var cmd = new MySqlCommand(@"INSERT INTO inspection_statuses (organisation_id, name, past_tense_name, position, status) VALUES (@o, 'Open', 'Opened', 1, 1);
                    SET @st = LAST_INSERT_ID();
                    INSERT INTO inspections (organisation_id, site_id, due_date, inspection_status_id, status) VALUES (@o, @site, '2030-05-14 10:00:00', @st, 1);
                    INSERT INTO inspections_team_member_status_view (due_date, inspection_id, is_my_turn, organisation_id, raised_by, site_id, status_id)
                        VALUES ('2030-05-14 10:00:00', LAST_INSERT_ID(), 0, @o, 1, @site, @st);", db);
                cmd.Parameters.AddWithValue("@o", s.OrgId);
                cmd.Parameters.AddWithValue("@site", s.SiteA);
                cmd.ExecuteNonQuery();
            }
            // DueToday carries only the day, with no time. The inspection due at 10:00 that day
            // must be counted, so the count must be exactly 1.
            var counts = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Inspections/Site/" + s.SiteA + "/Counts?DueToday=2030-05-14", null, s.Token);
            Assert.True((int?)counts.Body?["Data"]?["DueToday"] == 1, "GET Inspections/Site/{siteId}/Counts?DueToday=: " + TestEnv.Show(counts));
        }
    }
}
