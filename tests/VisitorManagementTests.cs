/*
 * Integration tests for the Visitor Management API, each run against an organisation built by
 * OrgSetupSession.Create and called through TestEnv.CallApi with that session's token. The first
 * test hands the whole record round to WorkflowRecordJob.Run. The other two set up a category
 * through WorkflowRecordJob.Prepare or by direct SQL, then check side effects by reading tables
 * through TestEnv.OpenDb. In the gate test the steps feed each other in order: the record id feeds
 * SendGateOtp, the OTP read from visitor_gate_otps feeds GateVerifyOtp, and the pass OTP written
 * after the quiz feeds ExportPass.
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
    /// Holds no fields, so each test builds its own organisation and shares no state with the
    /// others.
    /// </summary>
    public class VisitorManagementTests
    {
        // A visitor is registered through the organisation's workflow, read, listed, moved on by an update, exported to a file,
        // printed to a PDF through the organisation's report template and deleted by a signed-in user with rights on Visitor
        // Management; one that is not there answers an error.
        [Fact]
        public Task VisitorIsRegisteredUpdatedExportedAndDeleted()
        {
            // All the steps and their asserts run inside WorkflowRecordJob.Run; the test only
            // returns its task so xUnit awaits it, with pdf and reportTemplate asking for the
            // print step through the named template.
            return WorkflowRecordJob.Run("Visitor Management", "VisitorManagement", "VisitorManagementUIDFormatOptions", "VisitorManagement_SSC", pdf: true, reportTemplate: "visitor-management-record");
        }

        // A visitor's registration is told to the module's triggers as a record created, and its transitions (its create,
        // then the update that closes it) are kept in its history, in order.
        [Fact]
        public async Task VisitorCreateIsTriggeredAndTransitionsAreKept()
        {
            // Only Visitor Management is enabled here; s carries the organisation id, the site ids
            // and the bearer token used by every call below.
            var s = OrgSetupSession.Create("Visitor Management");
            // Prepare returns the id of the category that the record is created under, with the
            // last argument passed as null.
            int categoryId = WorkflowRecordJob.Prepare(s, "Visitor Management", "VisitorManagementUIDFormatOptions", "VisitorManagement_SSC", null);
            string path = "Organisations/" + s.OrgId + "/VisitorManagement";
            // A minimal checklist with one section and one Name check, reused unchanged for the
            // create and the close so that only the trigger differs.
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Visitor\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Name\",\"Value\":\"Asha Iyer\"}]}]}");
            // StartTrigger names the first transition, which the history assert below expects as
            // its first entry.
            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST VisitorManagement: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            // Events are looked up by organisation and record id through the helper on
            // SafetyAlertsTests; Assert.Equal needs exactly one, record_created, so an extra or
            // differently named event fails.
            var events = SafetyAlertsTests.TriggerEvents(s.OrgId, id).Select(t => (string)t["TriggerEvent"]).ToList();
            Assert.Equal(new[] { "record_created" }, events);

            // The update names its transition with Trigger, not StartTrigger, and Close is
            // expected to be appended after Create.
            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { SiteId = s.SiteA, CategoryId = categoryId, Trigger = "Close", Checks = checks }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT VisitorManagement: " + TestEnv.Show(closed));
            string history;
            using (var db = TestEnv.OpenDb())
                history = new MySqlCommand("SELECT transition_history FROM visitor_management_checks WHERE visitor_management_id = " + id + " AND status = 1", db).ExecuteScalar() as string;
            // A null history parses as an empty array, so a missing row fails the ordered
            // comparison with Create then Close instead of throwing.
            Assert.Equal(new[] { "Create", "Close" }, JArray.Parse(history ?? "[]").Select(t => (string)t["Trigger"]).ToArray());
        }

        // At the gate: a visitor whose mobile number is a user's (added through the API) is registered and linked to that
        // user; a gate OTP is sent to the number through the gateway stand-in and verified once; the visitor's pass OTP
        // (issued when the visitor passes the site's induction quiz) issues the gate pass as a PDF, once (a request with a
        // photo that is no image is refused without using it up).
        [Fact]
        public async Task VisitorGetsGateOtpAndGatePass()
        {
            // Users is enabled as well, because the visitor's mobile number must belong to a user
            // added through AddAllUserTypes.
            var s = OrgSetupSession.Create("Visitor Management", "Users");
            int categoryId, companyId;
            // In the first batch the order of statements matters: each LAST_INSERT_ID() refers to
            // the row inserted just before it, so the invoice takes the package id, the
            // organisation takes the invoice id, and the final SELECT returns the company id.
            using (var db = TestEnv.OpenDb())
            {
                // A paying customer (an invoice running today) with its settings, preferences and a contractor company, as adding a user needs.
                companyId = Convert.ToInt32(new MySqlCommand("INSERT INTO packages (name) VALUES ('Gate " + s.OrgId + "'); " +
                    "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", LAST_INSERT_ID(), UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1); " +
                    "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId + "; " +
                    "INSERT INTO organisation_settings (organisation_id, user_consent_required) VALUES (" + s.OrgId + ", 0); " +
                    "DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId + ", '[]'); " +
                    "INSERT INTO ptw_companies (company_name, company_type_id, organisation_id, status, is_active) VALUES ('Gate Ltd', 1, " + s.OrgId + ", 1, 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // @m finds the module by name and @c keeps the new category's id, so the template
                // row can tie the 'visitor-pass' pdf template to this category; SELECT @c returns
                // that id.
                categoryId = Convert.ToInt32(new MySqlCommand("SET @m = (SELECT id FROM mimeto_modules WHERE name = 'Visitor Management' LIMIT 1); " +
                                 "INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, configuration) VALUES (" + s.OrgId + ", @m, 'Guest', 'GU', 1, '{\"Sections\":[]}'); SET @c = LAST_INSERT_ID(); " +
                                 "INSERT INTO org_module_jsreport_templates (organisation_id, module_id, category_id, template_id, template_name, file_extension, status) VALUES (" + s.OrgId + ", @m, @c, 'visitor-pass', 'visitor-pass', 'pdf', 1); SELECT @c;", db).ExecuteScalar());
            }
            // Attaches the module's workflow to this organisation before any record is created,
            // since the create and update calls name triggers.
            WorkflowRecordJob.AddWorkflow(s, "Visitor Management");
            // A random five-digit tail, for example 7700812345, makes the mobile number and the
            // e-mail built from it unlikely to clash across runs.
            string mobile = "77008" + new Random().Next(10000, 99999);
            // The user gets role 2, the session's role and the company inserted above, and is
            // placed on SiteA, the site where the visitor is registered.
            var user = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AddAllUserTypes", new
            {
                FirstName = "Gita", LastName = "Rao", Email = "gita." + mobile + "@example.test", CountryCode = "+44", MobileNumber = mobile,
                RoleIds = new[] { 2 }, MimetoRoleId = new[] { s.RoleId }, CompanyId = companyId, IncidentSitesArray = new[] { s.SiteA }, ResponsibleDivisionsArray = new object[0], IsActive = true
            }, s.Token);
            Assert.True((string)user.Body?["Status"] == "Success", "POST AddAllUserTypes: " + TestEnv.Show(user));
            int userId = (int)user.Body["Data"]["User"]["Id"];

            string path = "Organisations/" + s.OrgId + "/VisitorManagement";
            // The Mobile Number and Country Code checks carry the same number and code the user
            // was added with, which is what the link to the user is asserted on.
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Visitor\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Name\",\"Value\":\"Gita Rao\"}," +
                "{\"Id\":\"c2\",\"Check\":\"Mobile Number\",\"Value\":\"" + mobile + "\"},{\"Id\":\"c3\",\"Check\":\"Country Code\",\"Value\":\"+44\"}]}]}");
            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST VisitorManagement: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            // SelectToken with $.. searches the whole read response for VisitorUserId, so the link
            // is found wherever it sits; the int cast throws if it is absent.
            Assert.Equal(userId, (int)(await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body.SelectToken("$..VisitorUserId"));

            // SendGateOtp takes no body; the code it creates is read back from the database rather
            // than from the response.
            var sent = await TestEnv.CallApi(HttpMethod.Post, path + "/" + id + "/SendGateOtp", null, s.Token);
            Assert.True((string)sent.Body?["Status"] == "Success", "POST SendGateOtp: " + TestEnv.Show(sent));
            string otp;
            using (var db = TestEnv.OpenDb())
                otp = (string)new MySqlCommand("SELECT otp FROM visitor_gate_otps WHERE visitor_management_id = " + id + " AND status = 1", db).ExecuteScalar();
            // A recorded outgoing request must carry both the OTP and the number as 44 followed by
            // the mobile, e.g. 447700812345: the country code without its plus, joined to the
            // number.
            Assert.Contains(TestEnv.StandInRequests(), r => ((string)r["body"] ?? "").Contains("44" + mobile) && ((string)r["body"]).Contains(otp));
            // The verify route carries no record id; the response must name this visitor's id as
            // the one the OTP belongs to.
            var verified = await TestEnv.CallApi(HttpMethod.Post, path + "/GateVerifyOtp", new { Otp = otp }, s.Token);
            Assert.True((string)verified.Body?["Status"] == "Success" && (int)verified.Body["Data"]["Id"] == id, "POST GateVerifyOtp: " + TestEnv.Show(verified));
            // Sending the same OTP a second time must not succeed, so each gate code is used once.
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Post, path + "/GateVerifyOtp", new { Otp = otp }, s.Token)).Body?["Status"]);

            // The visitor passes the site's default visitor induction (a one-question post-training quiz), which issues the pass OTP.
            int[] quiz;
            // The batch returns four ids joined by commas, course, batch, question and option,
            // parsed in that order into quiz[0] to quiz[3]; the final LAST_INSERT_ID() is the
            // option's.
            using (var db = TestEnv.OpenDb())
                quiz = new MySqlCommand("INSERT INTO courses (organisation_id, course_name, status) VALUES (" + s.OrgId + ", 'Induction', 1); SET @c = LAST_INSERT_ID(); " +
                    "INSERT INTO course_batches (course_id, batch_name, site_id, status) VALUES (@c, 'Visitors', " + s.SiteA + ", 1); SET @b = LAST_INSERT_ID(); " +
                    "INSERT INTO batch_sites (batch_id, site_id, status) VALUES (@b, " + s.SiteA + ", 1); INSERT INTO batch_participants (batch_id, user_id, status) VALUES (@b, " + userId + ", 1); " +
                    "INSERT INTO pwa_default_courses (org_id, site_id, course_id, training_batch_id, user_type, status) VALUES (" + s.OrgId + ", " + s.SiteA + ", @c, @b, 'Visitor', 1); " +
                    "INSERT INTO course_quiz_questions (course_id, quiz_type, question, multi_select, status) VALUES (@c, 2, 'Assembly point?', 0, 1); SET @q = LAST_INSERT_ID(); " +
                    "INSERT INTO course_quiz_options (question_id, label, expected_answer, status) VALUES (@q, 'Gate A', 1, 1); SELECT CONCAT_WS(',', @c, @b, @q, LAST_INSERT_ID());", db)
                    .ExecuteScalar().ToString().Split(',').Select(int.Parse).ToArray();
            // Answering the single quiz-type 2 question with its one expected option must give
            // Result Pass; the pass OTP is read afterwards from visitor_management.
            var passed = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Courses/" + quiz[0] + "/Batches/" + quiz[1] + "/Participants/" + userId + "/AnswerQuiz",
                new { QuizType = 2, QuizAnswers = new[] { new { QuestionId = quiz[2], OptionIds = new[] { quiz[3] } } } }, s.Token);
            Assert.True((string)passed.Body?["Data"]?["Result"] == "Pass", "POST AnswerQuiz: " + TestEnv.Show(passed));
            string passOtp;
            using (var db = TestEnv.OpenDb())
                passOtp = (string)new MySqlCommand("SELECT pass_otp FROM visitor_management WHERE id = " + id, db).ExecuteScalar();
            // A factory, so each ExportPass call below builds a new multipart body carrying the
            // OTP in the Otp field.
            Func<HttpContent> form = () => new MultipartFormDataContent { { new StringContent(passOtp), "Otp" } };
            // A photo that is no image is refused, and the code still issues the pass after.
            Func<HttpContent> notImage = () => new MultipartFormDataContent { { new StringContent(passOtp), "Otp" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "File", "notes.txt" } };
            // Three bytes sent as notes.txt are no image; the refusal must leave the pass OTP
            // unused, which the next call proves by succeeding.
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Post, path + "/" + id + "/ExportPass", notImage, s.Token)).Body?["Status"]);
            var pass = await TestEnv.CallApi(HttpMethod.Post, path + "/" + id + "/ExportPass", form, s.Token);
            Assert.True((string)pass.Body?["Status"] == "Success", "POST ExportPass: " + TestEnv.Show(pass));
            // The returned FilePath is relative to out/site under TestEnv.Root and may use
            // backslashes, which are turned into slashes before combining.
            string pdf = Path.Combine(TestEnv.Root, "out", "site", ((string)pass.Body.SelectToken("$.Data.export.FilePath")).Replace('\\', '/'));
            // Only the start of the file is checked, for the %PDF header.
            Assert.True(File.Exists(pdf) && File.ReadAllText(pdf).StartsWith("%PDF"), "no gate pass PDF at " + pdf);
            // A second export with the same OTP must fail, so the pass is issued once.
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Post, path + "/" + id + "/ExportPass", form, s.Token)).Body?["Status"]);
        }
    }
}
