/*
 * Seeds the database directly with what the review endpoints rely on, then drives one pre-startup
 * safety review through its whole life over the API with a single session token. The seeded
 * status, MOC and category rows supply ids that later calls send. The created review's id and Uid
 * feed every later step, so the steps must run in this order. Side effects are also checked
 * outside the API: the assignment event among the queue's spool files, and the exports as files
 * under out/site below the test root.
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
    public class PssrTests
    {
        // A pre-startup safety review is raised under a MOC for an approver (the assignment goes to the queue), read,
        // listed, changed, commented on with a file, given a file, exported to a spreadsheet and a PDF, and deleted by a
        // signed-in user with MOC rights; a review without a site answers an error.
        [Fact]
        public async Task PssrIsRaisedChangedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("MOC", "PSSR");
            int open, closed, mocId;
            using (var db = TestEnv.OpenDb())
            {
                // Deleting the organisation's preferences row first leaves only the seeded page
                // flags, which set the review UID format. The category gets one Readiness section,
                // and the MOC request sits on SiteA.
                var cmd = new MySqlCommand(@"INSERT INTO pssr_organisation_statuses (organisation_id, name, past_tense_name, position, status)
                    VALUES (@o, 'Open', 'Opened', 1, 1), (@o, 'Closed', 'Closed', 4, 1);
                    DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@o, '[{""PssrUIDFormatOptions"":{""Attributes"":[""PS_SSC"",""FiveDigitSerialNumber""],""Separator"":""/""}}]');
                    INSERT INTO pssr_categories (category_name, organisation_id, configuration, status) VALUES ('Commissioning', @o, '{""Sections"":[{""SectionName"":""Readiness""}]}', 1);
                    INSERT INTO moc_requests (uid, organisation_id, name, site_id, status) VALUES ('MOC/00001', @o, 'New pump', @site, 1);
                    SELECT LAST_INSERT_ID();", db);
                cmd.Parameters.AddWithValue("@o", s.OrgId);
                cmd.Parameters.AddWithValue("@site", s.SiteA);
                // ExecuteScalar yields the value of the batch's only SELECT, which is the id of
                // the MOC request inserted last.
                mocId = Convert.ToInt32(cmd.ExecuteScalar());
                // The status ids are looked up again by position, 1 for the open status and 4 for
                // the closed one, because the batch returns only the MOC id.
                open = Convert.ToInt32(new MySqlCommand("SELECT id FROM pssr_organisation_statuses WHERE organisation_id = " + s.OrgId + " AND position = 1", db).ExecuteScalar());
                closed = Convert.ToInt32(new MySqlCommand("SELECT id FROM pssr_organisation_statuses WHERE organisation_id = " + s.OrgId + " AND position = 4", db).ExecuteScalar());
            }
            string org = "Organisations/" + s.OrgId + "/";

            // Reading the statuses and the category by name confirms that the seeded rows are
            // visible through the API before a review is raised against them.
            var statuses = await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/Statuses", null, s.Token);
            Assert.True(statuses.Body?.ToString().Contains("Opened") == true, "GET Pssr/Statuses: " + TestEnv.Show(statuses));
            var category = await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/Category?CategoryName=Commissioning", null, s.Token);
            Assert.True(category.Body?.ToString().Contains("Readiness") == true, "GET Pssr/Category: " + TestEnv.Show(category));

            // The checks answer the seeded Readiness section and are sent again unchanged with the
            // update.
            var checks = JObject.Parse("{\"Sections\":[{\"SectionName\":\"Readiness\",\"Checks\":[{\"Id\":1,\"Check\":\"Guards fitted\",\"Type\":\"text\",\"Value\":\"Yes\"}]}]}");
            var noSite = await TestEnv.CallApi(HttpMethod.Post, org + "Pssr", new { OrganisationId = s.OrgId, StatusId = open }, s.Token);
            Assert.True((string)noSite.Body?["Status"] == "Error", "POST Pssr without a site: " + TestEnv.Show(noSite));

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "Pssr", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, Location = "Pump house", MocId = mocId, StatusId = open, PssrChecks = checks,
                Approvers = new[] { new { UserId = s.UserId } }
            }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Pssr: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            string uid = (string)created.Body["Data"]["Uid"];
            // Only the PS/ prefix of the generated Uid is asserted, so the serial after it may
            // take any value.
            Assert.StartsWith("PS/", uid);

            // When NSQ_SPOOL_DIR is unset, the root defaults to /tmp/nsq-spool; only its
            // notifications folder is searched.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // A .msg file anywhere below that folder matches if it names both the assignment event
            // and this Uid. A file that throws IOException on reading, such as one still being
            // written, counts as no match.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = File.ReadAllText(f); return t.Contains("NOTIFICATION_FOR_PSSR_ASSIGNMENT") && t.Contains(uid); } catch (IOException) { return false; } });
            Assert.True(queued, "no NOTIFICATION_FOR_PSSR_ASSIGNMENT event for " + uid + " under " + spool);

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success" && read.Body.ToString().Contains("Guards fitted"), "GET Pssr: " + TestEnv.Show(read));
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "Pssr/All", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            Assert.True(list.Body?.ToString().Contains(uid) == true, "POST Pssr/All: " + TestEnv.Show(list));

            // The update moves the review to the closed status and carries a comment along with
            // the new location.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "Pssr/" + id,
                new { SiteId = s.SiteA, Location = "Pump house, bay 2", MocId = mocId, StatusId = closed, PssrChecks = checks, Comment = "Ready to start" }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Pssr: " + TestEnv.Show(changed));
            Assert.Contains("Pump house, bay 2", (await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/" + id, null, s.Token)).Body.ToString());

            var comment = await TestEnv.CallApi(HttpMethod.Post, org + "Pssr/" + id + "/Comment", new { Comment = "Checked the guards" }, s.Token);
            Assert.True((string)comment.Body?["Status"] == "Success", "POST Pssr/Comment: " + TestEnv.Show(comment));
            // The comment's id is needed for the comment media route.
            int commentId = (int)comment.Body["Data"]["Id"];
            // This is a factory, so each of the two uploads builds its own multipart body with one
            // part named file and the filename guard.png.
            Func<HttpContent> picture = () => new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }), "file", "guard.png" } };
            var commentFile = await TestEnv.CallApi(HttpMethod.Post, org + "Pssr/" + id + "/Comment/" + commentId + "/UploadCommentMedia", picture, s.Token);
            Assert.True((string)commentFile.Body?["Status"] == "Success", "POST UploadCommentMedia: " + TestEnv.Show(commentFile));
            // The review's own upload goes through the PreStartUpSafetyReview route, and its
            // answer must mention a .png name.
            var file = await TestEnv.CallApi(HttpMethod.Post, org + "PreStartUpSafetyReview/" + id + "/UploadMedia", picture, s.Token);
            Assert.True((string)file.Body?["Status"] == "Success" && file.Body.ToString().Contains(".png"), "POST UploadMedia: " + TestEnv.Show(file));
            var history = await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/" + id + "/PssrHistory", null, s.Token);
            Assert.True(history.Body?.ToString().Contains("Checked the guards") == true, "GET PssrHistory: " + TestEnv.Show(history));

            var exported = await TestEnv.CallApi(HttpMethod.Post, org + "Pssr/Export", new { Columns = new[] { "Uid", "SiteName", "Location" } }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST Pssr/Export: " + TestEnv.Show(exported));
            // $..FilePath finds the path at any depth of the answer; the path is taken as relative
            // to out/site under the test root.
            string sheet = (string)exported.Body.SelectToken("$..FilePath");
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", sheet)), "no exported file " + sheet);
            var pdf = await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/" + id + "/ExportPDF", null, s.Token);
            Assert.True((string)pdf.Body?["Status"] == "Success", "GET Pssr/ExportPDF: " + TestEnv.Show(pdf));
            string pdfFile = Path.Combine(TestEnv.Root, "out", "site", (string)pdf.Body.SelectToken("$..FilePath"));
            // The PDF must also be non-empty, while the spreadsheet check above only asks that the
            // file exists.
            Assert.True(File.Exists(pdfFile) && new FileInfo(pdfFile).Length > 0, "no PDF " + pdfFile);

            // Deletion also uses the PreStartUpSafetyReview route; the read after it must no
            // longer answer Success.
            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "PreStartUpSafetyReview/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE PreStartUpSafetyReview: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "Pssr/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
