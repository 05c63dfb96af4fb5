/*
 * Integration tests for the Work Permit API, run against an organisation from
 * OrgSetupSession.Create and called with its token. The first test seeds statuses, preferences and
 * a department by SQL, then takes permits through raising, listing, changing, clarification,
 * export, deletion, reminders, a body naming another organisation, and two extension flows. It
 * checks queued events by scanning .msg files under the notification spool directory, and in-app
 * alerts by running the notification sender and polling user_module_notifications. The second test
 * checks that a category's history pages its audit comments one per page. The Insert helper runs a
 * statement and returns LAST_INSERT_ID for both tests.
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
    /// Holds no state; each test creates its own organisation and rows.
    /// </summary>
    public class WorkPermitTests
    {
        // A signed-in user with Work Permit rights sets up a permit category, raises a permit under it (the approvers are
        // told through the queue), finds it in the list, changes it, exports it as a PDF and deletes it; a category
        // without a name and an unknown permit get their error answers. The organisation's work permit statuses and
        // UID format are its configuration, put in place as the organisation set-up does.
        [Fact]
        public async Task PermitIsRaisedListedChangedExportedAndDeleted()
        {
            // Notifications, Users and Companies are enabled next to Work Permit because later
            // steps add a contractor, add a user and expect queued and in-app notifications.
            var s = OrgSetupSession.Create("Work Permit", "Notifications", "Users", "Companies");
            string org = "Organisations/" + s.OrgId;
            int departmentId, submitStatusId, clarifyStatusId;
            using (var db = TestEnv.OpenDb())
            {
                // Insert returns LAST_INSERT_ID, so departmentId is the new department's id.
                departmentId = Insert(db, "INSERT INTO departments (name, organisation_id, status) VALUES ('Maintenance', " + s.OrgId + ", 1)");
                // The twelve statuses get positions 1 to 12 in this order, and later steps look
                // them up by position: 2 is Submit, 4 Clarify, 9 ExtensionRequest and 11
                // ExtensionApprove, so reordering the array changes which status each step uses.
                string[] names = { "Draft", "Submit", "PartiallyApprove", "Clarify", "Approve", "Cancel", "Reject", "Close", "ExtensionRequest", "ExtensionPartiallyApprove", "ExtensionApprove", "ExtensionReject" };
                for (int i = 0; i < names.Length; i++)
                    Insert(db, "INSERT INTO work_permit_statuses (organisation_id, name, past_tense_name, position, status) VALUES ("
                        + s.OrgId + ", '" + names[i] + "', '" + names[i] + "', " + (i + 1) + ", 1)");
                // Position 2, Submit, is the status permits are raised with.
                submitStatusId = Convert.ToInt32(new MySqlCommand("SELECT id FROM work_permit_statuses WHERE organisation_id = "
                    + s.OrgId + " AND position = 2", db).ExecuteScalar());
                // Position 4, Clarify, is used to ask and then try to answer the clarification
                // below.
                clarifyStatusId = Convert.ToInt32(new MySqlCommand("SELECT id FROM work_permit_statuses WHERE organisation_id = "
                    + s.OrgId + " AND position = 4", db).ExecuteScalar());
                // The existing preferences row is deleted first so that a single row holds these
                // flags: the UID built from WP_SSC, the category short code and a five-digit
                // serial joined by '/', and ExtensionApprovers on until a later step replaces the
                // flags.
                Insert(db, "DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId + ", '[{\"WorkPermitUIDFormatOptions\":"
                    + "{\"Attributes\":[\"WP_SSC\",\"CategoryShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}},{\"ExtensionApprovers\":true}]')");
            }

            // The category is limited to SiteA; its id comes back at Data.categoryId with a
            // lower-case c, unlike Data.Id for permits.
            var category = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit/Category",
                new { CategoryName = "Hot Work", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)category.Body?["Status"] == "Success", "POST Category: " + TestEnv.Show(category));
            int categoryId = (int)category.Body["Data"]["categoryId"];

            // An empty name must give HTTP 400, checked on the status code rather than the body.
            var unnamed = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit/Category", new { CategoryName = "", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True(unnamed.Status == 400, "a category without a name: " + TestEnv.Show(unnamed));

            // A GUID tail makes the description unique, and the later variants suffixed (changed),
            // (reminded) and (elsewhere) build on it.
            string description = "Weld the header pipe " + Guid.NewGuid().ToString("N");
            // Kept in a variable because the same body raises a second permit for the
            // clarification check; the session's own user is the only approver, at level 0 and
            // sequence 0.
            var raise = new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId },
                WorkPermitStatusId = submitStatusId, Location = "Boiler room", Description = description,
                StartDate = "2026-12-15", EndDate = "2026-12-15", StartTime = "08:00:00", EndTime = "17:00:00",
                Approvers = new[] { new { UserId = s.UserId, ApproverLevel = 0, Sequence = 0 } },
                Checks = new { Sections = new[] { new { SectionId = 1, SectionName = "Safety", Checks = new[] { new { Id = "c1", Check = "Extinguisher at hand", Type = "boolean", Value = true } } } } }
            };
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit", raise, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST WorkPermit: " + TestEnv.Show(created));
            int permitId = (int)created.Body["Data"]["Id"];
            // The Uid is what the queued creation event is matched on below.
            string uid = (string)created.Body["Data"]["Uid"];

            // The spool is the notifications folder under NSQ_SPOOL_DIR, or under /tmp/nsq-spool
            // when that variable is unset.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // Every .msg file below the spool is searched; a file that throws IOException on
            // reading counts as no match, and a missing directory gives false, failing the assert.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { string m = File.ReadAllText(f); return m.Contains("NOTIFICATION_FOR_WORK_PERMIT_CREATION") && m.Contains(uid); } catch (IOException) { return false; } });
            Assert.True(queued, "no NOTIFICATION_FOR_WORK_PERMIT_CREATION event for " + uid + " under " + spool);

            // Only page 1 with a limit of 10 is read, and the new permit's id must be among the
            // returned WorkPermitList entries.
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True(((JArray)list.Body?["Data"]?["WorkPermitList"])?.Any(p => (int)p["Id"] == permitId) == true, "list: " + TestEnv.Show(list));

            // The update sends no status, location or checks; the description and end time change,
            // and the read below checks the description.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/WorkPermit/" + permitId, new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId },
                Description = description + " (changed)", StartDate = "2026-12-15", EndDate = "2026-12-15", StartTime = "08:00:00", EndTime = "18:00:00",
                Approvers = new[] { new { UserId = s.UserId, ApproverLevel = 0, Sequence = 0 } }
            }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT WorkPermit: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/" + permitId, null, s.Token);
            Assert.Equal(description + " (changed)", (string)read.Body?["Data"]?["Description"]);

            // A clarification asked on this permit is not answered through another permit's change, in its answers or in its comment.
            Func<object, object, object> change = (answers, comment) => new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId },
                Description = description + " (changed)", StartDate = "2026-12-15", EndDate = "2026-12-15", StartTime = "08:00:00", EndTime = "18:00:00",
                Approvers = new[] { new { UserId = s.UserId, ApproverLevel = 0, Sequence = 0 } }, ClarificationRequest = answers, CommentRequest = comment
            };
            // Puts the first permit into Clarify with a question; the response is not asserted,
            // but the read below must find the clarification.
            await TestEnv.CallApi(HttpMethod.Put, org + "/WorkPermit/" + permitId, change(null, new { StatusId = clarifyStatusId, Comment = "Which welder?" }), s.Token);
            var asked = await TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/" + permitId, null, s.Token);
            // The first clarification's id is taken; the int cast throws if none was recorded.
            int clarificationId = (int)asked.Body.SelectToken("$.Data.WorkPermitClarifications[0].Id");
            var second = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit", raise, s.Token);
            // The cast to int? lets a missing id pass here, so any failure of the second permit
            // shows in the combined assert below.
            string secondPermit = org + "/WorkPermit/" + (int?)second.Body?.SelectToken("$.Data.Id");
            // The first permit's clarification id is sent through the second permit, once as a
            // clarification answer and once inside its comment request, and both must be refused.
            var answered = await TestEnv.CallApi(HttpMethod.Put, secondPermit, change(new[] { new { ClarificationId = clarificationId, Comment = "Welder A" } }, null), s.Token);
            var commented = await TestEnv.CallApi(HttpMethod.Put, secondPermit, change(null, new { StatusId = clarifyStatusId, ClarificationId = clarificationId, Comment = "Welder A" }), s.Token);
            var unanswered = await TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/" + permitId, null, s.Token);
            // Both answers must return Status Error, and the first permit's clarification must
            // still show AnsweredBy 0.
            Assert.True((string)answered.Body?["Status"] == "Error" && (string)commented.Body?["Status"] == "Error"
                && (int?)unanswered.Body?.SelectToken("$.Data.WorkPermitClarifications[0].AnsweredBy") == 0,
                "another permit's PUT with this permit's clarification: " + TestEnv.Show(answered) + " / " + TestEnv.Show(commented) + " / " + TestEnv.Show(unanswered));

            // Export is a GET that returns a FilePath; the path must end in .pdf and is fetched
            // through TestEnv.Api below.
            var export = await TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/" + permitId + "/Export", null, s.Token);
            string pdfPath = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(pdfPath != null && pdfPath.EndsWith(".pdf"), "Export: " + TestEnv.Show(export));
            byte[] pdf = await TestEnv.Api.GetByteArrayAsync(pdfPath);
            // The first four bytes, read as ASCII, must be the %PDF header.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/WorkPermit/" + permitId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/" + permitId, null, s.Token);
            // After the delete a read must answer HTTP 404, not an error body with status 200.
            Assert.Equal(404, gone.Status);

            // A permit raised with a reminder for a user of its site (due today in the organisation's zone) is read with that reminder's user.
            using (var db = TestEnv.OpenDb())
                Insert(db, "INSERT INTO incident_sites (incident_location_id, user_id) VALUES (" + s.SiteA + ", " + s.UserId + ")");
            // Today's date is taken in the Asia/Kolkata zone rather than UTC, so near midnight UTC
            // it can be a day apart from the UTC date; start, end and due dates all use it.
            string today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Asia/Kolkata").ToString("yyyy-MM-dd");
            // The reminder names the session user, whom the insert above tied to SiteA, one hour
            // ahead of the 17:00 due time.
            var reminded = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId }, WorkPermitStatusId = submitStatusId, Location = "Boiler room",
                Description = description + " (reminded)", StartDate = today, EndDate = today, StartTime = "08:00:00", EndTime = "17:00:00", DueDate = today + "T17:00:00",
                Approvers = new[] { new { UserId = s.UserId, ApproverLevel = 0, Sequence = 0 } },
                RemindersConfig = new[] { new { UserId = new[] { s.UserId }, Days = 0, Hours = 1, Minutes = 0, Notification = true, ReminderTime = 0 } }
            }, s.Token);
            // The int? cast keeps a failed create from throwing here; the assert then looks
            // through every UserId of every reminder for the session user.
            var withReminder = await TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/" + (int?)reminded.Body?.SelectToken("$.Data.Id"), null, s.Token);
            Assert.True((string)withReminder.Body?["Status"] == "Success" && withReminder.Body.SelectTokens("$.Data.WorkPermitReminders[*].UserId[*]").Any(u => (int)u == s.UserId),
                "GET WorkPermit with a reminder: " + TestEnv.Show(withReminder));

            // A body that names another customer's organisation raises and changes the permit, with its contractor
            // contacts, in the organisation of the route.
            int otherOrgId = OrgSetupSession.Create().OrgId;
            // The body names otherOrgId while the route names s.OrgId; the create must succeed,
            // and the permit is then changed and read through the route's organisation.
            var elsewhere = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit", new
            {
                OrganisationId = otherOrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId }, WorkPermitStatusId = submitStatusId,
                Location = "Boiler room", Description = description + " (elsewhere)", StartDate = today, EndDate = today, StartTime = "08:00:00", EndTime = "17:00:00"
            }, s.Token);
            Assert.True((string)elsewhere.Body?["Status"] == "Success", "POST WorkPermit naming another organisation: " + TestEnv.Show(elsewhere));
            // This permit is reused for the contact, extension-approval and extension-taken steps
            // below.
            string permit = org + "/WorkPermit/" + (int)elsewhere.Body["Data"]["Id"];
            // The contractor contact is given by company name and e-mail only, and the GET must
            // list that CompanyName.
            var contacted = await TestEnv.CallApi(HttpMethod.Put, permit, new
            {
                OrganisationId = otherOrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId }, Description = description + " (elsewhere)",
                StartDate = today, EndDate = today, StartTime = "08:00:00", EndTime = "17:00:00", WorkPermitCompanyUsers = new[] { new { CompanyName = "Acme Welding", UserEmail = "acme@example.com" } }
            }, s.Token);
            var contacts = await TestEnv.CallApi(HttpMethod.Get, permit, null, s.Token);
            Assert.True(contacts.Body?.SelectTokens("$.Data.WorkPermitCompanyUsers[*].CompanyName").Any(n => (string)n == "Acme Welding") == true,
                "PUT WorkPermit naming another organisation: " + TestEnv.Show(contacted) + "\nGET: " + TestEnv.Show(contacts));

            // An extension approved by its level-1 approver invites the level-2 approver of the next sequence.
            var approvers = new[] { new { UserId = s.UserId, ApproverLevel = 0, Sequence = 0 }, new { UserId = s.UserId, ApproverLevel = 1, Sequence = 1 } };
            // Looks a status id up by position on each call through its own connection, e.g.
            // statusAt(9) for ExtensionRequest and statusAt(11) for ExtensionApprove.
            Func<int, int> statusAt = position => { using (var db = TestEnv.OpenDb()) return Convert.ToInt32(new MySqlCommand("SELECT id FROM work_permit_statuses WHERE organisation_id = " + s.OrgId + " AND position = " + position, db).ExecuteScalar()); };
            // Both approvers are the session user, at level 0 sequence 0 and level 1 sequence 1;
            // the extension is requested at position 9 and approved by comment at position 11.
            var extended = await TestEnv.CallApi(HttpMethod.Put, permit, new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId }, Description = description + " (elsewhere)",
                StartDate = today, EndDate = today, StartTime = "08:00:00", EndTime = "17:00:00", Approvers = approvers,
                Extensions = new[] { new { StartDate = today + "T17:00:00", EndDate = today + "T20:00:00", ExtensionStatus = statusAt(9), Approvers = approvers } },
                CommentRequest = new { StatusId = statusAt(11), Comment = "Extension approved" }
            }, s.Token);
            // The invitation is matched on this exact JSON fragment, e.g.
            // {"Key":"WorkPermitId","Value":"57"} for permit 57, with the id written as a string.
            string extensionPermit = "{\"Key\":\"WorkPermitId\",\"Value\":\"" + (int)elsewhere.Body["Data"]["Id"] + "\"}";
            // Scans the same spool folder and file pattern as the creation check, reading
            // unreadable files as no match.
            bool invited = Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { string m = File.ReadAllText(f); return m.Contains("WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_NOTIFICATION") && m.Contains(extensionPermit); } catch (IOException) { return false; } });
            Assert.True(invited, "no WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_NOTIFICATION with " + extensionPermit + "; PUT: " + TestEnv.Show(extended));

            // Where extensions need no approval, an extension taken tells each approver of the permit once in-app, with two approvers mailed.
            string mobile = "77007" + new Random().Next(10000, 99999);
            // A running invoice from yesterday to 30 days ahead is attached, and page_flags is
            // replaced so ExtensionApprovers is false and module notifications point at the
            // Notifications module, whose id the CONCAT looks up by name.
            using (var db = TestEnv.OpenDb())
                Insert(db, "INSERT INTO packages (name) VALUES ('Permits " + s.OrgId + "'); INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId
                    + ", LAST_INSERT_ID(), UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1); UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId
                    + "; UPDATE organisation_preferences SET page_flags = CONCAT('[{\"ExtensionApprovers\":false},{\"EnableUserModuleNotification\":true,\"mimetoModuleId\":', "
                    + "(SELECT id FROM mimeto_modules WHERE name = 'Notifications' LIMIT 1), '}]') WHERE org_id = " + s.OrgId);
            // The contractor goes through ContractorsTests.SendForm, and its id at
            // Data.Contractor.Id becomes the new user's CompanyId.
            var company = await ContractorsTests.SendForm(HttpMethod.Post, org + "/Contractors", new { CompanyName = "Rao Ltd", CompanyShortCode = "RL", IsActive = 1, SiteIds = new[] { s.SiteA } }, null, s.Token);
            var added = await TestEnv.CallApi(HttpMethod.Post, org + "/AddAllUserTypes", new { FirstName = "Ravi", LastName = "Rao " + mobile, Email = "ravi." + mobile + "@example.test", CountryCode = "+44",
                MobileNumber = mobile, RoleIds = new[] { 2 }, MimetoRoleId = new[] { s.RoleId }, CompanyId = (int?)company.Body?.SelectToken("$.Data.Contractor.Id"), IncidentSitesArray = new[] { s.SiteA }, ResponsibleDivisionsArray = new object[0], IsActive = true }, s.Token);
            Assert.True((string)added.Body?["Status"] == "Success", "POST AddAllUserTypes: " + TestEnv.Show(added));
            // The two approvers to be alerted: the session user and the user just added.
            int[] both = { s.UserId, (int)added.Body["Data"]["User"]["Id"] };
            // Approvers take level 0 and sequences 0 and 1 from their index; the extension carries
            // Duration 3 and no approvers of its own.
            var taken = await TestEnv.CallApi(HttpMethod.Put, permit, new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = departmentId, CategoryIds = new[] { categoryId }, Description = description + " (elsewhere)",
                StartDate = today, EndDate = today, StartTime = "08:00:00", EndTime = "17:00:00", Approvers = both.Select((u, i) => new { UserId = u, ApproverLevel = 0, Sequence = i }),
                Extensions = new[] { new { Duration = 3, ExtensionStatus = statusAt(9), Approvers = new object[0] } }, CommentRequest = new { StatusId = statusAt(11), Comment = "Extension taken" }
            }, s.Token);
            // Returns one count per entry of both, in the same order, of in-app rows in this
            // organisation whose body holds the extension information text.
            Func<int[]> alerts = () => { using (var db = TestEnv.OpenDb()) return both.Select(u => Convert.ToInt32(new MySqlCommand("SELECT COUNT(*) FROM user_module_notifications WHERE user_id = " + u
                + " AND organisation_id = " + s.OrgId + " AND notification_body LIKE '%Work permit extension information:%'", db).ExecuteScalar())).ToArray(); };
            // The sender runs only inside the using block, which polls every 500 ms for up to 300
            // seconds until no approver's count is zero.
            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
                for (var deadline = DateTime.UtcNow.AddSeconds(300); DateTime.UtcNow < deadline && alerts().Contains(0);) await Task.Delay(500);
            // Each approver must have exactly one alert: zero means none was sent and two means it
            // was sent twice.
            Assert.True(alerts().All(n => n == 1), "in-app extension information alerts per approver: " + string.Join(", ", alerts()) + "; PUT: " + TestEnv.Show(taken));
        }

        // A category's history of one page a time holds each audit comment once: two comments read one per page, the
        // newer first, and the count tells both.
        [Fact]
        public async Task CategoryHistoryPagesItsAuditComments()
        {
            // Only Work Permit is enabled, with an invoice without a package running from
            // yesterday to 30 days ahead.
            var s = OrgSetupSession.Create("Work Permit");
            using (var db = TestEnv.OpenDb())
                Insert(db, "INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)");
            string org = "Organisations/" + s.OrgId;
            var category = await TestEnv.CallApi(HttpMethod.Post, org + "/WorkPermit/Category", new { CategoryName = "Confined Space", SiteIds = new[] { s.SiteA } }, s.Token);
            // The category id is read at Data.categoryId and used as the comments' EntityId.
            int categoryId = (int)category.Body["Data"]["categoryId"];
            foreach (string comment in new[] { "First check", "Second check" })
            {
                // Each comment is attached by ModuleId 1, EntityType 27 and the category id, which
                // the category's history route must then return.
                var added = await TestEnv.CallApi(HttpMethod.Post, "Comments", new { OrganisationId = s.OrgId, ModuleId = 1, EntityId = categoryId, EntityType = 27, Comment = comment }, s.Token);
                Assert.True((string)added.Body?["Status"] == "Success", "POST Comments: " + TestEnv.Show(added));
                // The pause of over a second gives the two comments different timestamps even at
                // one-second resolution, so the newest-first order is fixed.
                await Task.Delay(1100);
            }

            // Pages 1 and 2 are fetched with PageLimit 1; .Result blocks on each call in turn, so
            // the list holds page 1 then page 2.
            var pages = new[] { 1, 2 }.Select(page => TestEnv.CallApi(HttpMethod.Get, org + "/WorkPermit/Category/" + categoryId + "/History?PageNumber=" + page + "&PageLimit=1", null, s.Token).Result).ToList();
            // Both pages must report RecordCount 2, the total across pages, not the page size.
            Assert.True(pages.All(p => (int?)p.Body?.SelectToken("$.Data.WorkPermitComments.RecordCount") == 2), "History: " + string.Join("\n", pages.Select(TestEnv.Show)));
            // Flattened in page order, the comments must be the newer then the older, each once.
            Assert.Equal(new[] { "Second check", "First check" }, pages.SelectMany(p => p.Body.SelectTokens("$.Data.WorkPermitComments.WorkPermitComments[*].Comments")).Select(c => (string)c));
        }

        /// <summary>
        /// Appends SELECT LAST_INSERT_ID() to the statement and returns it as an int, which for an
        /// insert, or a batch ending in one, is the last inserted row's id.
        /// </summary>
        static int Insert(MySqlConnection db, string sql)
        {
            return Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
        }
    }
}
