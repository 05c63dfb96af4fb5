/*
 * Tests the courses API of freshly set-up organisations in five independent cases. The cases cover
 * the course and batch lifecycle with a training need and a scheduled course, quiz question import
 * and export through an Excel workbook, the TNI progress export, module files sent beside a quiz
 * image, and the batch summary with no body. Every case creates its own session and inserts an
 * invoice running from yesterday to 30 days ahead before its API calls. Course create and update
 * go as multipart forms with the course JSON in a part named "Request". Files named in answers are
 * read from out/site under TestEnv.Root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Xunit;

namespace IncidentReporter.Tests
{
    public class CoursesTests
    {
        // A signed-in owner of a licensed organisation with rights on Courses and the Training register creates a course (a form whose "Request" field
        // carries the course), schedules a batch of it with himself as participant, lists and reads them, changes the batch,
        // exports the batch's QR PDF and its participants list, records a training need of the course (enabled, with a
        // remark) for his Admin role, whose system batch takes him as participant, and deletes the batch and the course;
        // a course sent without its IsOnlineTraining flag is refused.
        [Fact]
        public async Task CourseAndBatchAreCreatedListedChangedExportedAndDeleted()
        {
            // The session gets rights on three modules. The training need steps near the end of
            // this test use the TNI one.
            var s = OrgSetupSession.Create("Courses", "Training register", "TNI");
            using (var db = TestEnv.OpenDb())
            {
                // A licensed organisation (an invoice running today) with no page flags set, at whose first site the admin works.
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId
                    + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
                // Both statements run in one command. Any preference row the setup left is deleted
                // first, so exactly one row remains, holding an empty page_flags array.
                new MySqlCommand("DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId + ", '[]')", db).ExecuteNonQuery();
                // Links SiteA to the user in incident_sites. The scheduled course further down
                // names this site and this user as faculty.
                new MySqlCommand("INSERT INTO incident_sites (incident_location_id, user_id) VALUES (" + s.SiteA + ", " + s.UserId + ")", db).ExecuteNonQuery();
            }
            string courses = "Organisations/" + s.OrgId + "/Courses";
            // "WAH" plus the first five hex digits of a new Guid, such as "WAH3f9a1", so each
            // run's course has its own short code. The scheduled course reuses it with an "S" in
            // front.
            string code = "WAH" + Guid.NewGuid().ToString("N").Substring(0, 5);
            // A curried lambda: given a course object, it returns a factory. Each time the factory
            // is invoked, it builds new multipart content with that course serialized into the
            // "Request" part.
            Func<object, Func<HttpContent>> form = course => () =>
                new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(course)), "Request" } };

            var refused = await TestEnv.CallApi(HttpMethod.Post, courses, form(new { CourseName = "Work at height", CourseShortCode = "WAH" }), s.Token);
            // "$..Message" finds the message at any depth, and it must equal this text exactly,
            // not just mention the field.
            Assert.True((string)refused.Body?.SelectToken("$..Message") == "IsOnlineTraining is required", "POST Courses (no IsOnlineTraining): " + TestEnv.Show(refused));

            var created = await TestEnv.CallApi(HttpMethod.Post, courses, form(new
            {
                CourseName = "Work at height", CourseShortCode = code, IsOnlineTraining = false, CourseHrs = 4, CourseDays = 1,
                BatchSize = 20, SiteIds = new[] { s.SiteA }, Description = "Harness and anchor points"
            }), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Courses: " + TestEnv.Show(created));
            // SelectToken throws when more than one token matches, so the response must contain
            // exactly one Id anywhere for this cast to work.
            int courseId = (int)created.Body.SelectToken("$..Id");

            var list = await TestEnv.CallApi(HttpMethod.Get, courses + "?PageNumber=1&PageLimit=10", null, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "GET Courses: " + TestEnv.Show(list));
            // The check looks for the name anywhere in the serialized body, so it does not depend
            // on the shape of the list.
            Assert.Contains("Work at height", list.Body.ToString());

            string batches = courses + "/" + courseId + "/Batches";
            // The batch starts two days ahead at SiteA, with the owner as its only participant.
            var batch = await TestEnv.CallApi(HttpMethod.Post, batches, new
            {
                BatchName = "WAH batch 1", StartDate = DateTime.UtcNow.AddDays(2), BatchStatus = 3, SiteId = s.SiteA, SiteIds = new[] { s.SiteA },
                Location = "Yard", BatchParticipants = new[] { new { UserId = s.UserId } }
            }, s.Token);
            Assert.True((string)batch.Body?["Status"] == "Success", "POST Batches: " + TestEnv.Show(batch));
            // The batch id sits under Data.batch, with a lower-case key, unlike Data.Course in the
            // scheduled case below.
            int batchId = (int)batch.Body["Data"]["batch"]["Id"];

            var read = await TestEnv.CallApi(HttpMethod.Get, batches + "/" + batchId, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET Batches/{id}: " + TestEnv.Show(read));
            Assert.Contains("WAH batch 1", read.Body.ToString());

            // The update moves the start to three days ahead and changes the name and location. It
            // sends no participants.
            var changed = await TestEnv.CallApi(HttpMethod.Put, batches + "/" + batchId, new
            {
                BatchName = "WAH batch 1 (moved)", StartDate = DateTime.UtcNow.AddDays(3), BatchStatus = 3, SiteId = s.SiteA, SiteIds = new[] { s.SiteA }, Location = "North gate"
            }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Batches/{id}: " + TestEnv.Show(changed));
            // A fresh read confirms that the new name was stored, not just accepted.
            Assert.Contains("WAH batch 1 (moved)", (await TestEnv.CallApi(HttpMethod.Get, batches + "/" + batchId, null, s.Token)).Body.ToString());

            // The QR export is addressed through Organisations/{org}/Batches, without the course
            // in its path.
            var qr = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Batches/" + batchId + "/QrcodeFile", null, s.Token);
            Assert.True((string)qr.Body?["Status"] == "Success", "GET QrcodeFile: " + TestEnv.Show(qr));
            string file = (string)qr.Body.SelectToken("$..FilePath");
            // If FilePath is missing, "?? \"\"" makes the path the out/site folder itself.
            // File.Exists gives false for a folder, so the assertion fails with its message
            // instead of throwing.
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file ?? "")), "no exported file " + file);

            // Only the status of the participants export is checked. Its file is not opened.
            var participants = await TestEnv.CallApi(HttpMethod.Get, batches + "/" + batchId + "/ExportBatchParticipants", null, s.Token);
            Assert.True((string)participants.Body?["Status"] == "Success", "GET ExportBatchParticipants: " + TestEnv.Show(participants));
            // The training need is for the session's role and has the course enabled with a
            // remark. Its answer is not asserted here; the read below covers it.
            var tni = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/TrainingNeedIdentification", new { TniName = "TNI " + code, RoleIds = new[] { s.RoleId },
                StartDate = DateTime.UtcNow.AddDays(5), CourseDetails = new[] { new { CourseId = courseId, CourseName = "Work at height", IsEnabled = 1, Remark = "new joiners" } } }, s.Token);
            var tniRead = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/TrainingNeedIdentification/" + tni.Body?.SelectToken("$.Data.TniId"), null, s.Token);
            // Casting a missing token to int? gives null, which is not 1, so an absent IsEnabled
            // fails the check instead of throwing.
            Assert.True((int?)tniRead.Body?.SelectToken("$..IsEnabled") == 1 && tniRead.Body.ToString().Contains("new joiners"), "TNI: " + TestEnv.Show(tniRead));
            // GROUP_CONCAT joins the user ids of the participants in every batch tied to this
            // training need, with unlinked ones written as 'NULL'. For user 57 only "57" passes. A
            // second participant gives "57,57" and an unlinked one gives "NULL", and both fail. No
            // rows gives DBNull, which "+ \"\"" turns into an empty string.
            using (var db = TestEnv.OpenDb())
                Assert.Equal(s.UserId + "", new MySqlCommand("SELECT GROUP_CONCAT(COALESCE(bp.user_id, 'NULL')) FROM batch_participants bp JOIN course_batches cb ON cb.id = bp.batch_id WHERE cb.training_need_identification_id = "
                    + tni.Body?.SelectToken("$.Data.TniId"), db).ExecuteScalar() + "");

            // A course sent with a schedule (starting a week ahead in the organisation's zone, the owner training at his site) gets its batch.
            var scheduled = await TestEnv.CallApi(HttpMethod.Post, courses, form(new
            {
                CourseName = "Scaffold erection", CourseShortCode = "S" + code, IsOnlineTraining = false, CourseHrs = 4, CourseDays = 1, BatchSize = 20, SiteIds = new[] { s.SiteA },
                CourseSchedule = new[] { new { StartDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Asia/Kolkata").Date.AddDays(7).ToString("yyyy-MM-dd"), FacultyUserIds = new[] { s.UserId }, SiteIds = new[] { s.SiteA } } }
            }), s.Token);
            // A course with one schedule entry, starting a week ahead with the owner as faculty at
            // SiteA, is expected to be created together with its batch.
            Assert.True((string)scheduled.Body?["Status"] == "Success", "POST Courses with a schedule: " + TestEnv.Show(scheduled));
            // Unlike the first course, this id is read from the fixed path Data.Course.Id.
            int scheduledId = (int)scheduled.Body["Data"]["Course"]["Id"];
            object scheduledBatch;
            using (var db = TestEnv.OpenDb())
            {
                // The one schedule entry must produce exactly one batch, no more.
                Assert.Equal(1L, Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM course_batches WHERE course_id = " + scheduledId, db).ExecuteScalar()));
                // The batch id stays an object and is simply concatenated into the faculty path
                // below.
                scheduledBatch = new MySqlCommand("SELECT id FROM course_batches WHERE course_id = " + scheduledId, db).ExecuteScalar();
            }
            // The owner, its faculty, reads that batch (no participants yet) as his.
            var asFaculty = await TestEnv.CallApi(HttpMethod.Get, "Users/" + s.UserId + "/Courses/" + scheduledId + "/Batches/" + scheduledBatch, null, s.Token);
            Assert.True((string)asFaculty.Body?["Status"] == "Success", "GET Users/{id}/Courses/{id}/Batches/{id} (faculty): " + TestEnv.Show(asFaculty));

            // The batch is deleted before its course. Both deletions must answer Success.
            var deleted = await TestEnv.CallApi(HttpMethod.Delete, batches + "/" + batchId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Batches/{id}: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Delete, courses + "/" + courseId, null, s.Token);
            Assert.True((string)gone.Body?["Status"] == "Success", "DELETE Courses/{id}: " + TestEnv.Show(gone));
            // The course list still holds "Scaffold erection", so only the deleted name is checked
            // for.
            Assert.DoesNotContain("Work at height", (await TestEnv.CallApi(HttpMethod.Get, courses + "?PageNumber=1&PageLimit=10", null, s.Token)).Body.ToString());
        }

        // The owner downloads the course quiz question workbook, fills a question into its Post-Training sheet and
        // imports it to a course; the course's quiz exported again holds the question; a file that is no workbook is refused.
        [Fact]
        public async Task QuizQuestionsAreImportedFromTheTemplateAndExported()
        {
            // This session has no TNI rights, because this test uses only courses and the
            // template.
            var s = OrgSetupSession.Create("Courses", "Training register");
            // Besides the invoice, an organisation_settings row is added with both image_size and
            // file_size set to 500.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1); "
                    + "INSERT INTO organisation_settings (organisation_id, image_size, file_size) VALUES (" + s.OrgId + ", 500, 500)", db).ExecuteNonQuery();
            string courses = "Organisations/" + s.OrgId + "/Courses";
            // A lambda has no type of its own, so the cast gives it the Func<HttpContent> type
            // that CallApi takes for form content.
            var created = await TestEnv.CallApi(HttpMethod.Post, courses, (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(new
            {
                CourseName = "Fall arrest", CourseShortCode = "FA" + Guid.NewGuid().ToString("N").Substring(0, 5), IsOnlineTraining = false, CourseHrs = 2, CourseDays = 1, BatchSize = 10, SiteIds = new[] { s.SiteA }
            })), "Request" } }), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Courses: " + TestEnv.Show(created));
            // The quiz path is built from the course id. "$..Id" again requires a single Id in the
            // answer.
            string quiz = courses + "/" + (int)created.Body.SelectToken("$..Id") + "/QuizQuestions";

            var template = await TestEnv.CallApi(HttpMethod.Get, courses + "/QuizQuestions/Template", null, s.Token);
            Assert.True((string)template.Body?["Status"] == "Success", "GET QuizQuestions/Template: " + TestEnv.Show(template));
            // The downloaded workbook is copied into memory so it can be changed as a zip.
            // leaveOpen true at the archive keeps this stream usable after the archive is
            // disposed, since Update mode writes its changes on Dispose.
            var workbook = new MemoryStream();
            using (var file = File.OpenRead(Path.Combine(TestEnv.Root, "out", "site", (string)template.Body.SelectToken("$..FilePath")))) file.CopyTo(workbook);
            using (var zip = new ZipArchive(workbook, ZipArchiveMode.Update, true))
            {
                var sheet = zip.GetEntry("xl/worksheets/sheet3.xml"); // the template's Post-Training Questions sheet
                string xml;
                using (var reader = new StreamReader(sheet.Open())) xml = reader.ReadToEnd();
                // Nine cells for columns A to I. Empty strings produce no cell.
                string[] row = { "", "Where is the anchor point?", "Yes", "Single Choice", "Above the worker", "At the feet", "", "", "1" };
                // A row r="2" is spliced in after the sheet's last row. For index i the column
                // letter is 'A'+i: "Where is the anchor point?" at index 1 lands in B2, and "1" at
                // index 8 lands in I2. If the sheet does not end in "</row></sheetData>", Replace
                // changes nothing and the import below adds no question.
                xml = xml.Replace("</row></sheetData>", "</row><row r=\"2\">" + string.Concat(row.Select((v, i) => v == "" ? "" : "<c r=\"" + (char)('A' + i) + "2\" t=\"inlineStr\"><is><t>" + v + "</t></is></c>")) + "</row></sheetData>");
                // The old entry is removed, and a new entry under the same name receives the whole
                // edited XML.
                sheet.Delete();
                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet3.xml").Open())) writer.Write(xml);
            }
            // Like the course form, this returns a factory. Each send gets new content, with the
            // bytes in part "file" under the given name.
            Func<byte[], string, Func<HttpContent>> upload = (bytes, name) => () =>
                new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };

            var imported = await TestEnv.CallApi(HttpMethod.Post, quiz + "/Import", upload(workbook.ToArray(), "quiz.xlsx"), s.Token);
            Assert.True((string)imported.Body?["Status"] == "Success", "POST QuizQuestions/Import: " + TestEnv.Show(imported));
            // Exactly one question must be added: the row written above, and nothing from the
            // template's own rows.
            Assert.Equal(1, (int)imported.Body.SelectToken("$..QuestionsAdded"));

            var exported = await TestEnv.CallApi(HttpMethod.Get, quiz + "/Export", null, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "GET QuizQuestions/Export: " + TestEnv.Show(exported));
            // The export is opened as a zip, and every entry is read as text. The question passes
            // whether it was written as a shared string or inline.
            using (var zip = new ZipArchive(File.OpenRead(Path.Combine(TestEnv.Root, "out", "site", (string)exported.Body.SelectToken("$..FilePath")))))
                Assert.Contains(zip.Entries, e => new StreamReader(e.Open()).ReadToEnd().Contains("Where is the anchor point?"));

            // Three bytes named quiz.txt make no workbook, and the import must answer 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, quiz + "/Import", upload(new byte[] { 1, 2, 3 }, "quiz.txt"), s.Token)).Status);
        }

        // The TNI progress of a training need (a course, for the owner's role) exported as its first page lists the need.
        [Fact]
        public async Task TniProgressFirstPageIsExported()
        {
            // The session gets rights on Courses, TNI and TNI Progress. This test uses no Training
            // register.
            var s = OrgSetupSession.Create("Courses", "TNI", "TNI Progress");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            string code = "TP" + Guid.NewGuid().ToString("N").Substring(0, 5);
            // The course answer is not asserted. If it lacks an Id, the "$..Id" cast in the
            // training need request throws.
            var course = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Courses", (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(new
            {
                CourseName = "First aid", CourseShortCode = code, IsOnlineTraining = false, CourseHrs = 2, CourseDays = 1, BatchSize = 10, SiteIds = new[] { s.SiteA }
            })), "Request" } }), s.Token);
            var tni = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/TrainingNeedIdentification", new { TniName = "TNI " + code, RoleIds = new[] { s.RoleId },
                StartDate = DateTime.UtcNow.AddDays(5), CourseDetails = new[] { new { CourseId = (int)course.Body.SelectToken("$..Id"), CourseName = "First aid", IsEnabled = 1 } } }, s.Token);
            Assert.True((string)tni.Body?["Status"] == "Success", "POST TrainingNeedIdentification: " + TestEnv.Show(tni));

            // Only the first page, of up to 10 rows, is exported.
            var exported = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/TNI/Progress/Export", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST TNI/Progress/Export: " + TestEnv.Show(exported));
            // The exported file is read as plain text and must contain the training need's name,
            // which carries this run's code.
            Assert.Contains("TNI " + code, File.ReadAllText(Path.Combine(TestEnv.Root, "out", "site", (string)exported.Body.SelectToken("$..FilePath"))));
        }

        // A course made with an Image module and changed with a File module, each time with a quiz question's reference
        // image uploaded first (under the question's key): each module gets its own file, not the quiz image.
        [Fact]
        public async Task NewModulesGetTheirFilesBesideAQuizImage()
        {
            var s = OrgSetupSession.Create("Courses");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            // The short code again comes from a new Guid. The same code is sent on both the create
            // and the update.
            string courses = "Organisations/" + s.OrgId + "/Courses", code = "CS" + Guid.NewGuid().ToString("N").Substring(0, 5);
            // These bytes serve both as the quiz reference image and as the Diagram module's file,
            // so the module check has to go by file name.
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
            // The factory takes the content type, module name, file name and bytes. The part "q1"
            // matches the question's ReferenceImageKey, and the module's own file always goes in
            // the part "content".
            Func<int, string, string, byte[], Func<HttpContent>> form = (type, module, file, bytes) => () => new MultipartFormDataContent {
                { new StringContent(JsonConvert.SerializeObject(new { CourseName = "Crane signals", CourseShortCode = code, IsOnlineTraining = false, CourseHrs = 2, CourseDays = 1, BatchSize = 10, SiteIds = new[] { s.SiteA },
                    CourseContents = new[] { new { ModuleName = module, ContentType = type } },
                    PostTrainingQuizQuestions = new[] { new { Question = "Which sign means stop?", QuestionType = "Single Choice", NoOfOptions = 2, ReferenceImageKey = "q1",
                        QuestionOptions = new[] { new { Label = "Fist", ExpectedAnswer = true }, new { Label = "Wave", ExpectedAnswer = false } } } } })), "Request" },
                { new ByteArrayContent(png), "q1", "sign.png" }, { new ByteArrayContent(bytes), "content", file } };
            // The course is created with one module, Diagram, whose file is diagram.png.
            var created = await TestEnv.CallApi(HttpMethod.Post, courses, form(3, "Diagram", "diagram.png", png), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Courses: " + TestEnv.Show(created));
            // "$..Course.Id" picks the id under Course, whatever else in the answer is named Id.
            string path = courses + "/" + (int)created.Body.SelectToken("$..Course.Id");
            // The update sends only the Manual module with a small PDF. The reads below still
            // expect Diagram, so the earlier module must be kept.
            var changed = await TestEnv.CallApi(HttpMethod.Put, path, form(1, "Manual", "manual.pdf", System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n")), s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Courses/{id}: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, path, null, s.Token);
            // The JSONPath filter takes the FileUrl of the module with that name, at any depth. If
            // none is found, "?? Show(read)" makes the response dump the tested string, so the
            // failure shows it. The "diagram_" prefix comes from the module's file name, not from
            // sign.png.
            Assert.Contains("diagram_", (string)read.Body?.SelectTokens("$..[?(@.ModuleName == 'Diagram')].FileUrl").FirstOrDefault() ?? TestEnv.Show(read));
            Assert.Contains("manual_", (string)read.Body?.SelectTokens("$..[?(@.ModuleName == 'Manual')].FileUrl").FirstOrDefault() ?? TestEnv.Show(read));
        }

        // The training summary asked for with no filter body (POST Batches/Summary) counts the organisation's batches at the
        // owner's sites, as with an empty filter.
        [Fact]
        public async Task BatchSummaryIsGivenWithoutAFilterBody()
        {
            // This test needs only the invoice and the session's sites. It creates no course or
            // batch.
            var s = OrgSetupSession.Create("Courses", "Training register");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            // A null body is passed, so the request carries no filter at all.
            var summary = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Batches/Summary", null, s.Token);
            Assert.True((string)summary.Body?["Status"] == "Success", "POST Batches/Summary (no body): " + TestEnv.Show(summary));
        }
    }
}
