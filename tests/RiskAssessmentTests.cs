/*
 * Drives one risk assessment through the HTTP API from setup to deletion, checking each answer's
 * Status field and the files it leaves on disk. OrgSetupSession supplies the organisation, user,
 * token and sites. Two statuses and a record-number format are then written straight into MySQL,
 * because the create request needs status ids that belong to this organisation. The type and
 * activity ids feed the create body, and the returned id and Uid feed the spool check, reads,
 * update, exports and delete, so the steps cannot be reordered.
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
    public class RiskAssessmentTests
    {
        // A HIRA type and an activity are set up, an assessment is raised (submitted to an approver: the invitation goes
        // to the queue), read, listed, changed, exported to a spreadsheet and a PDF, and deleted by a signed-in user with
        // rights on HIRA; an assessment without a title answers an error.
        [Fact]
        public async Task RiskAssessmentIsRaisedChangedExportedAndDeleted()
        {
            // Every later call reuses s.Token and the ids on s, so the whole test stays inside
            // this one organisation.
            var s = OrgSetupSession.Create("HIRA");
            int draft, submitted;
            using (var db = TestEnv.OpenDb())
            {
                // Draft and Submitted go in at positions 1 and 2. The old preference row is
                // deleted before the insert so that a rerun on the same organisation leaves one
                // page_flags row, holding the HiraUIDFormatOptions flag with "/" as separator.
                var cmd = new MySqlCommand(@"INSERT INTO risk_assessment_statuses (organisation_id, name, past_tense_name, position, status)
                    VALUES (@o, 'Draft', 'Drafted', 1, 1), (@o, 'Submitted', 'Submitted', 2, 1);
                    DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@o, '[{""HiraUIDFormatOptions"":{""Attributes"":[""H_SSC"",""FiveDigitSerialNumber""],""Separator"":""/""}}]');", db);
                cmd.Parameters.AddWithValue("@o", s.OrgId);
                cmd.ExecuteNonQuery();
                // The ids are looked up by name because the multi-row insert returns none. Draft
                // is used for the untitled request and the update, submitted for the create.
                draft = Convert.ToInt32(new MySqlCommand("SELECT id FROM risk_assessment_statuses WHERE organisation_id = " + s.OrgId + " AND name = 'Draft'", db).ExecuteScalar());
                submitted = Convert.ToInt32(new MySqlCommand("SELECT id FROM risk_assessment_statuses WHERE organisation_id = " + s.OrgId + " AND name = 'Submitted'", db).ExecuteScalar());
            }
            // Routes below are relative and scoped to this organisation, e.g. org id 7 gives
            // "Organisations/7/RiskAssessmentType".
            string org = "Organisations/" + s.OrgId + "/";

            // An empty Sections array is enough for the type; RiskScoreMaxLimit 25 is checked back
            // in the listing.
            var type = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessmentType", new { Name = "Work at height", SiteIds = new[] { s.SiteA }, RiskScoreMaxLimit = 25, Configuration = new { Sections = new object[0] } }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST RiskAssessmentType: " + TestEnv.Show(type));
            int typeId = (int)type.Body["Data"]["Id"];
            // The type is listed with its risk score limit.
            var types = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessmentType/All", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            // The JSONPath filter picks the listed type with the new id, so other types in the
            // organisation do not affect the check. No match yields null, and null == 25 is false.
            Assert.True((int?)types.Body?.SelectToken("$.Data.RiskAssessmentTypes[?(@.Id == " + typeId + ")].RiskScoreMaxLimit") == 25, "POST RiskAssessmentType/All: " + TestEnv.Show(types));

            var activity = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessment/Activity", new { ActivityName = "Roof repair", SubactivityName = "Ladder access" }, s.Token);
            Assert.True((string)activity.Body?["Status"] == "Success", "POST RiskAssessment/Activity: " + TestEnv.Show(activity));
            // Both ids come from one call, and the config builder below needs them as a pair.
            int activityId = (int)activity.Body["Data"]["ActivityId"], subActivityId = (int)activity.Body["Data"]["SubActivityId"];

            // Builds the configuration for one activity and sub-activity with a Hazards section
            // holding a text hazard and an RR equation value. The create passes ("Fall from the
            // roof edge", 12) and the update ("Fall through a skylight", 16), so the reads can
            // tell which version is stored.
            Func<string, int, object> config = (hazard, rr) => new
            {
                Activities = new[] { new { Id = activityId, SubActivities = new[] { new { Id = subActivityId, Configuration = new { Sections = new[] { new { SectionName = "Hazards", Checks = new object[] {
                    new { Check = "Hazard", Type = "text", Value = hazard }, new { Check = "RR", Type = "equation", Value = rr } } } } } } } } }
            };
            // The create route takes multipart form data whose "Request" field holds the
            // serialised JSON. It is wrapped in a Func<HttpContent> so each invocation builds new
            // content instead of reusing one instance.
            Func<object, Func<HttpContent>> form = request => () => new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(request)), "Request" } };

            // Six hex characters of a new Guid keep the title distinct across runs, so the text
            // checks on the re-read match this assessment.
            string title = "Roof works " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Only the title is left out; type and status are valid, so an Error answer points at
            // the missing title.
            var untitled = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessment", form(new { RiskAssessmentTypeId = typeId, RiskAssessmentStatusId = draft }), s.Token);
            Assert.True((string)untitled.Body?["Status"] == "Error", "POST RiskAssessment without a title: " + TestEnv.Show(untitled));

            // The status is Submitted, and the single approver at sequence 1 is the session's own
            // user; the spool check below looks for the invitation this raises.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessment", form(new
            {
                Title = title, RiskAssessmentTypeId = typeId, SiteId = s.SiteA, RiskAssessmentStatusId = submitted, RevisionNumber = 1,
                RiskAssessmentActivityConfig = config("Fall from the roof edge", 12),
                Approvers = new[] { new { LevelOfApprover = "User", UserId = s.UserId, Sequence = 1 } }
            }), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST RiskAssessment: " + TestEnv.Show(created));
            // The create answer nests the record under Data.Data, unlike the type and activity
            // answers.
            int id = (int)created.Body["Data"]["Data"]["Id"];
            string uid = (string)created.Body["Data"]["Data"]["Uid"];

            // Searches the spooled message files under NSQ_SPOOL_DIR (or /tmp/nsq-spool), in its
            // notifications folder. A missing folder gives false, and the assertion message names
            // the path searched.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // A file that throws IOException while being read counts as no match instead of
            // failing the test. A file matches only if it holds both the event name and this Uid.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = File.ReadAllText(f); return t.Contains("HIRA_APPROVAL_INVITATION_NOTIFICATION") && t.Contains(uid); } catch (IOException) { return false; } });
            Assert.True(queued, "no HIRA_APPROVAL_INVITATION_NOTIFICATION event for " + uid + " under " + spool);

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "RiskAssessment/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET RiskAssessment: " + TestEnv.Show(read));
            // Checking the hazard text proves the activity configuration is stored, not only the
            // title.
            Assert.Contains("Fall from the roof edge", read.Body.ToString());
            // The Uid is searched for anywhere in the serialised first page of ten.
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessment/All", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            Assert.True(list.Body?.ToString().Contains(uid) == true, "POST RiskAssessment/All: " + TestEnv.Show(list));

            // The update moves the status back to Draft and replaces both the title and the
            // hazard, so the reread has to show both new values.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "RiskAssessment/" + id,
                new { Title = title + " (rev)", RiskAssessmentStatusId = draft, RiskAssessmentActivityConfig = config("Fall through a skylight", 16) }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT RiskAssessment: " + TestEnv.Show(changed));
            var reread = (await TestEnv.CallApi(HttpMethod.Get, org + "RiskAssessment/" + id, null, s.Token)).Body.ToString();
            Assert.Contains("Fall through a skylight", reread);
            Assert.Contains(title + " (rev)", reread);

            // The export takes the same paging body as the list. The path is the first FilePath
            // found anywhere in the answer, resolved under TestEnv.Root/out/site.
            var exported = await TestEnv.CallApi(HttpMethod.Post, org + "RiskAssessments/Export", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST RiskAssessments/Export: " + TestEnv.Show(exported));
            string file = (string)exported.Body.SelectToken("$..FilePath");
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "no exported file " + file);

            var pdf = await TestEnv.CallApi(HttpMethod.Get, org + "RiskAssessment/" + id + "/ExportPdf", null, s.Token);
            Assert.True((string)pdf.Body?["Status"] == "Success", "GET RiskAssessment/ExportPdf: " + TestEnv.Show(pdf));
            // Unlike the spreadsheet, the PDF must also be non-empty.
            string pdfFile = Path.Combine(TestEnv.Root, "out", "site", (string)pdf.Body.SelectToken("$..FilePath"));
            Assert.True(File.Exists(pdfFile) && new FileInfo(pdfFile).Length > 0, "no PDF " + pdfFile);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "RiskAssessment/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE RiskAssessment: " + TestEnv.Show(deleted));
            // After the delete, a GET only has to answer something other than Success; the status
            // code is not checked.
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "RiskAssessment/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
