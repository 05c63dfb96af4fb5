/*
 * Runs the reminder program end to end. Each test writes the rows, and sometimes makes the API
 * calls, that make a job due. It then runs the program's executable once with one or more event
 * names and checks the rows it wrote or the messages it queued. Run gives every run a fresh spool
 * folder through NSQ_SPOOL_DIR, fails the test on a non-zero exit code and reads each spooled file
 * back as a topic and a JSON message; RunWithDotEnv wraps Run with a temporary .env beside the
 * executable. Scalar carries all but one of the direct SQL statements, and OrgDate supplies an
 * organisation's zone and local date where a setup must fall on the job's day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// The RenewalReminder (002) events, each group run as the program runs: out/reminder's exe with the event name as
    /// its argument, against the database that holds the due records; what it queues goes to a spool folder of the
    /// test's own (NSQ_SPOOL_DIR, inherited by the program), read back per topic.
    /// </summary>
    public class RenewalReminderTests
    {
        /// <summary>
        /// RunWithDotEnv writes its .env into out/reminder under TestEnv.Root, the folder this path
        /// names, so the two must stay in step if the build output moves.
        /// </summary>
        const string Exe = "out/reminder/IncidentReporter.RenewalReminder.exe";

        /// <summary>Runs the events; returns the messages queued, as (topic, message) pairs.</summary>
        static List<(string Topic, JObject Message)> Run(params string[] events)
        {
            // Every call gets its own folder: the first 8 hex characters of a new GUID, for
            // example .run/rr-spool-3f9a1c2e. Messages from earlier runs or other tests are then
            // never read back as this run's output.
            string spool = Path.Combine(TestEnv.Root, ".run", "rr-spool-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The old value is kept so the finally block can put it back. If it was unset,
            // SetEnvironmentVariable with null removes the variable again rather than leaving this
            // run's folder in place for later runs.
            string previous = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            // The variable is set on the test process itself, so the program started next gets the
            // spool folder through inheritance; nothing is passed on the command line but the
            // event names.
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool);
            try
            {
                // The event names go as separate arguments, so Run("EMPLOYEE_KPI", "PLANT_KPI")
                // runs both jobs in one process and returns the messages of both together.
                var run = TestEnv.RunProgram(Exe, events);
                // A failing run stops the test here with the event names, the exit code and the
                // last 1500 characters of output, before any message or row is checked.
                Assert.True(run.ExitCode == 0, string.Join(",", events) + " exit " + run.ExitCode + ": " + Tail(run.Output));
                // The program only creates the folder when it queues something, so a missing
                // folder means an empty result rather than an error. Tests that assert on rows
                // alone still pass through this path.
                if (!Directory.Exists(spool)) return new List<(string, JObject)>();
                // All files at any depth are read. Any file under a .tmp folder is skipped, and
                // each remaining file is parsed as one JSON object; a file that is not valid JSON
                // makes JObject.Parse throw and fails the test.
                return Directory.GetFiles(spool, "*", SearchOption.AllDirectories)
                    .Where(f => !f.Contains(Path.DirectorySeparatorChar + ".tmp" + Path.DirectorySeparatorChar))
                    .Select(f => (Path.GetFileName(Path.GetDirectoryName(f)) == ".pending"
                        ? Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(f)))
                        : Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(f))), JObject.Parse(File.ReadAllText(f))))
                    .ToList();
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", previous); }
        }

        /// <summary>Runs the events with a .env of these settings in the program's DIRECTORY_PATH (its own folder).</summary>
        static List<(string Topic, JObject Message)> RunWithDotEnv(string settings, params string[] events)
        {
            // The .env goes into the program's own folder and replaces any file already there,
            // because File.WriteAllText overwrites.
            string env = Path.Combine(TestEnv.Root, "out", "reminder", ".env");
            // The settings are written exactly as given, so callers end each KEY=value line with a
            // newline themselves, as BATCH_REMINDER_CRON and PRESENTATION_CRON do.
            File.WriteAllText(env, settings);
            // The file is deleted whether Run returns or throws, including when the exit-code
            // assertion fails. Other tests running the same executable then never see these
            // settings.
            try { return Run(events); }
            finally { File.Delete(env); }
        }

        /// <summary>
        /// Keeps only the end of long output, where the failure usually shows; for example, 4000
        /// characters keep those from index 2500 onward, while 1500 or fewer are returned whole.
        /// </summary>
        static string Tail(string text) => text.Length > 1500 ? text.Substring(text.Length - 1500) : text;

        /// <summary>
        /// Runs one command, which may be several statements separated by semicolons, and returns
        /// the first column of the first row of the first result set. For "INSERT ...; SELECT
        /// LAST_INSERT_ID();" that is the new id, and for statements with no result set it is null.
        /// </summary>
        static object Scalar(MySqlConnection db, string sql, params (string, object)[] args)
        {
            using (var cmd = new MySqlCommand(sql, db))
            {
                // Each (name, value) pair binds one @parameter by name; values are never spliced
                // into the SQL text here.
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
                // ExecuteScalar returns null when no row comes back and DBNull.Value when the row
                // holds SQL NULL. The callers that test for null, such as the system user check,
                // rely on the first case.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>The organisation's time zone (its timezone_code, as the jobs read it) and its date now.</summary>
        static (TimeZoneInfo Zone, DateTime Today) OrgDate(MySqlConnection db, int orgId)
        {
            // Joins the organisation to its timezones row and resolves timezone_code as a system
            // time zone id. An organisation with no such row gives null, and the lookup then
            // throws, so callers need an organisation with a time zone set.
            var zone = TimeZoneInfo.FindSystemTimeZoneById((string)Scalar(db, "SELECT t.timezone_code FROM organisations o JOIN timezones t ON o.timezone_id = t.id WHERE o.id = @o", ("@o", orgId)));
            // Today is taken in the organisation's zone, not on the test machine. At 22:30 UTC,
            // for a zone five and a half hours ahead, the result is already the next calendar day.
            return (zone, TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date);
        }

        [Fact]
        public void KpiEventsWriteAchievedNumbersAndRatings()
        {
            // A per-run organisation id between 900000 and 989999 drawn from the clock. No
            // organisations row is created; the id only tags this test's KPI and incident rows so
            // the later reads pick them out.
            int org = 900000 + (int)(DateTime.UtcNow.Ticks % 90000);
            // The KPI windows run from five days before to five days after now, so incidents
            // created now fall inside them. The rating bands 0 to 5 are set up so a count of n
            // maps to rating n, which is why the expected numbers and ratings match.
            using (var db = TestEnv.OpenDb())
            {
                // An employee KPI "Safety Alert Raised" for user 7 over a window holding two of
                // their incidents, and a plant KPI of the same lookup for site 11 holding three.
                Scalar(db, @"INSERT INTO user_kpi_master (organisation_id, kpi_master_name, status) VALUES (@o, 'Employees', 1);
                             SET @m = LAST_INSERT_ID();
                             INSERT INTO user_kpi_master_lookup (description, status) VALUES ('Safety Alert Raised', 1);
                             SET @l = LAST_INSERT_ID();
                             INSERT INTO user_kpi_master_config (user_kpi_master_id, user_kpi_master_lookup_id, status, rating_0, rating_1, rating_2, rating_3, rating_4, rating_5)
                                  VALUES (@m, @l, 1, 0, 1, 2, 3, 4, 5);
                             INSERT INTO user_kpis (organisation_id, user_id, user_kpi_master_config_id, user_kpi_master_lookup_id, start_date, end_date, status)
                                  VALUES (@o, 7, LAST_INSERT_ID(), @l, UTC_TIMESTAMP() - INTERVAL 5 DAY, UTC_TIMESTAMP() + INTERVAL 5 DAY, 1);
                             INSERT INTO plant_kpi_master (organisation_id, kpi_master_name, status) VALUES (@o, 'Plant', 1);
                             SET @pm = LAST_INSERT_ID();
                             INSERT INTO plant_kpi_master_lookup (description, status) VALUES ('Safety Alert Raised', 1);
                             SET @pl = LAST_INSERT_ID();
                             INSERT INTO plant_kpi_master_config (plant_kpi_master_id, plant_kpi_master_lookup_id, status, rating_0, rating_1, rating_2, rating_3, rating_4, rating_5)
                                  VALUES (@pm, @pl, 1, 0, 1, 2, 3, 4, 5);
                             INSERT INTO site_kpis (organisation_id, site_id, plant_kpi_master_config_id, plant_kpi_master_lookup_id, start_date, end_date, status)
                                  VALUES (@o, 11, LAST_INSERT_ID(), @pl, UTC_TIMESTAMP() - INTERVAL 5 DAY, UTC_TIMESTAMP() + INTERVAL 5 DAY, 1);
                             INSERT INTO incidents (organisation_id, user_id, location_id, created, status) VALUES
                                  (@o, 7, 11, UTC_TIMESTAMP(), 1), (@o, 7, 11, UTC_TIMESTAMP(), 1), (@o, 8, 11, UTC_TIMESTAMP(), 1);",
                       ("@o", org));
            }

            // Both KPI jobs run in one program start; the test only checks the table rows
            // afterwards, not any queued message.
            Run("EMPLOYEE_KPI", "PLANT_KPI");

            using (var db = TestEnv.OpenDb())
            {
                // User 7 raised two of the three incidents, so the employee KPI counts 2. User 8's
                // incident at the same location 11 must not count for user 7.
                Assert.Equal(2m, Convert.ToDecimal(Scalar(db, "SELECT achieved_number FROM user_kpis WHERE organisation_id = @o", ("@o", org))));
                Assert.Equal(2m, Convert.ToDecimal(Scalar(db, "SELECT achieved_rating FROM user_kpis WHERE organisation_id = @o", ("@o", org))));
                // The site KPI for location 11 counts all three incidents, whoever raised them.
                Assert.Equal(3m, Convert.ToDecimal(Scalar(db, "SELECT achieved_number FROM site_kpis WHERE organisation_id = @o", ("@o", org))));
                Assert.Equal(3m, Convert.ToDecimal(Scalar(db, "SELECT achieved_rating FROM site_kpis WHERE organisation_id = @o", ("@o", org))));
            }
        }

        // An organisation counting, per site and month, the completed batches of a course and their participants (plant
        // KPI lookups 84 and 83, mapped to the course in its page flags): a batch started last month and set Completed now
        // (PUT Batches/{id}) counts this month, as the job's month runs on the machine's clock.
        [Fact]
        public async System.Threading.Tasks.Task BatchCompletedThisMonthCountsThisMonth()
        {
            // The session supplies the organisation, site, user and token used by every later
            // step.
            var s = OrgSetupSession.Create("Courses", "Training register");
            // A live invoice is inserted, and page_flags is reset to an empty array before the
            // course is created; the lookup-to-course mapping is written only once the course id
            // is known.
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (@o, UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1);
                    DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@o, '[]')", ("@o", s.OrgId));
            string courses = "Organisations/" + s.OrgId + "/Courses";
            // The course request is serialised to a JSON string, because it is sent as the
            // "Request" field of a multipart form and not as a JSON body. The random suffix keeps
            // the short code different on every run.
            string request = Newtonsoft.Json.JsonConvert.SerializeObject(new { CourseName = "Rigging", CourseShortCode = "RG" + Guid.NewGuid().ToString("N").Substring(0, 5), IsOnlineTraining = false, CourseHrs = 2, CourseDays = 1, BatchSize = 10, SiteIds = new[] { s.SiteA } });
            // The content is passed as a factory, so TestEnv.CallApi builds the multipart body
            // itself when it needs one.
            var course = await TestEnv.CallApi(HttpMethod.Post, courses, (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent(request), "Request" } }), s.Token);
            Assert.True((string)course.Body?["Status"] == "Success", "POST Courses: " + TestEnv.Show(course));
            // "$..Id" searches the whole response for an Id property; Newtonsoft's SelectToken
            // throws if more than one token matches.
            int courseId = (int)course.Body.SelectToken("$..Id");
            string batches = courses + "/" + courseId + "/Batches";
            // The first day of the current month on the test machine's clock. The batch below
            // starts three days before it, at 10:00, which always lands in the previous month.
            DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // One payload serves both calls; only BatchStatus changes, with the test's own user as
            // the single participant.
            Func<int, object> batch = status => new { BatchName = "Rigging 1", StartDate = month.AddDays(-3).AddHours(10), BatchStatus = status, SiteId = s.SiteA, SiteIds = new[] { s.SiteA }, Location = "Yard", BatchParticipants = new[] { new { UserId = s.UserId } } };
            // The batch is first created with status 3 and only then updated to status 2. The
            // count under test must come from the change made now, not from creation.
            var planned = await TestEnv.CallApi(HttpMethod.Post, batches, batch(3), s.Token);
            Assert.True((string)planned.Body?["Status"] == "Success", "POST Batches: " + TestEnv.Show(planned));
            // The PUT targets the batch id returned in Data.batch.Id of the POST, so both calls
            // edit the same batch.
            var completed = await TestEnv.CallApi(HttpMethod.Put, batches + "/" + (int)planned.Body["Data"]["batch"]["Id"], batch(2), s.Token);
            Assert.True((string)completed.Body?["Status"] == "Success", "PUT Batches/{id} (Completed): " + TestEnv.Show(completed));
            // Lookups 83 and 84 are written with fixed ids and upserted. If they already exist
            // from another run, they are forced to Monthly, computed and active instead of the
            // insert failing on the duplicate key.
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"INSERT INTO plant_kpi_master_lookup (id, description, frequency, is_computed, status) VALUES (83, 'Participants trained', 'Monthly', 1, 1), (84, 'Batches completed', 'Monthly', 1, 1)
                        ON DUPLICATE KEY UPDATE frequency = 'Monthly', is_computed = 1, status = 1;
                    INSERT INTO plant_kpi_master (organisation_id, kpi_master_name, status) VALUES (@o, 'Training', 1); SET @pm = LAST_INSERT_ID();
                    INSERT INTO plant_kpi_master_config (plant_kpi_master_id, plant_kpi_master_lookup_id, status) VALUES (@pm, 83, 1), (@pm, 84, 1);
                    UPDATE organisation_preferences SET page_flags = @f WHERE org_id = @o",
                    ("@o", s.OrgId), ("@f", "[{\"MonthlyKpiLookupCategoryMapping\":{\"83\":[" + courseId + "],\"84\":[" + courseId + "]}}]"));

            // Only PLANT_KPI runs; the result is read from monthly_site_kpi_counts, not from the
            // queued messages.
            Run("PLANT_KPI");

            using (var db = TestEnv.OpenDb())
                foreach (int lookup in new[] { 83, 84 })
                    Assert.Equal(1, Convert.ToInt32(Scalar(db, "SELECT count FROM monthly_site_kpi_counts WHERE organisation_id = @o AND site_id = @s AND plant_kpi_master_lookup_id = @l AND kpi_month = @m",
                        ("@o", s.OrgId), ("@s", s.SiteA), ("@l", lookup), ("@m", month))));
        }

        // A notification held in notification_queue and due is handed to the queue on its topic and marked processed.
        [Fact]
        public void QueuedNotificationIsPublishedAndMarkedProcessed()
        {
            // A topic unique to this run, so the assertion can only match the message made from
            // this test's row.
            string topic = "rr_topic_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            long id;
            using (var db = TestEnv.OpenDb())
                id = Convert.ToInt64(Scalar(db, @"INSERT INTO notification_queue (org_id, topic_name, event_name, event_json, scheduled_for, queue_status, retry_count, created_on, status)
                    VALUES (1, @t, 'TASK_REMINDER_NOTIFICATION', '{""EventName"":""TASK_REMINDER_NOTIFICATION"",""EventArgs"":[{""Key"":""TaskId"",""Value"":""42""}]}',
                    UTC_TIMESTAMP() - INTERVAL 1 MINUTE, 1, 0, UTC_TIMESTAMP(), 1); SELECT LAST_INSERT_ID();", ("@t", topic)));

            // The spooled message's topic is read from its folder, which is how the test checks it
            // went out on the row's topic_name.
            var queued = Run("NOTIFICATION_QUEUE_PROCESSOR");

            // The message must carry the event name at its top level and the 42 from EventArgs
            // somewhere in its text.
            Assert.Contains(queued, m => m.Topic == topic && (string)m.Message["EventName"] == "TASK_REMINDER_NOTIFICATION" && m.Message.ToString().Contains("42"));
            using (var db = TestEnv.OpenDb())
                Assert.Equal(3, Convert.ToInt32(Scalar(db, "SELECT queue_status FROM notification_queue WHERE id = @i", ("@i", id))));
        }

        /// <summary>
        /// An organisation with the Work Permit V2 state types "Start Work" and "Closed" (the State Router stand-in
        /// reads them) and a permit in "Start Work" whose end passed an hour ago; the system user the jobs act as.
        /// </summary>
        static (OrgSetupSession S, int Module, int Open, int Closed, int Permit) PermitPastItsEnd()
        {
            // The organisation comes from a new session; the rows below are written straight to
            // the database rather than through the API.
            var s = OrgSetupSession.Create("Work Permit V2");
            using (var db = TestEnv.OpenDb())
            {
                // The module id is looked up by name, so both state types belong to the Work
                // Permit V2 module of this database.
                int module = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = 'Work Permit V2' LIMIT 1"));
                int open = Convert.ToInt32(Scalar(db, "INSERT INTO workflow_state_types (organisation_id, module_id, name, status) VALUES (@o, @m, 'Start Work', 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@m", module)));
                int closed = Convert.ToInt32(Scalar(db, "INSERT INTO workflow_state_types (organisation_id, module_id, name, status) VALUES (@o, @m, 'Closed', 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@m", module)));
                // The system user is created only when no user with that uid exists yet, so
                // repeated runs reuse one row instead of adding duplicates.
                if (Scalar(db, "SELECT id FROM users WHERE user_uid = 'SYSTEM_USER_001'") == null)
                    Scalar(db, "INSERT INTO users (first_name, last_name, display_name, user_uid, status) VALUES ('System', 'User', 'System User', 'SYSTEM_USER_001', 1)");
                // The permit sits in the "Start Work" state by both name and state type id. It
                // started two days ago and its end passed an hour ago, so any job that closes
                // permits past their end finds it due. The uid is the same on every run.
                int permit = Convert.ToInt32(Scalar(db, @"INSERT INTO work_permits_v2 (uid, organisation_id, site_id, start_date, end_date, work_permit_state, work_permit_state_type_id, created_on, modified_on, created_by, modified_by, status)
                    VALUES ('RR/WP/00001', @o, @s, UTC_TIMESTAMP() - INTERVAL 2 DAY, UTC_TIMESTAMP() - INTERVAL 1 HOUR, 'Start Work', @f, UTC_TIMESTAMP(), UTC_TIMESTAMP(), @u, @u, 1); SELECT LAST_INSERT_ID();",
                    ("@o", s.OrgId), ("@s", s.SiteA), ("@f", open), ("@u", s.UserId)));
                // Every permit gets a checks row with an empty Sections list alongside it.
                Scalar(db, "INSERT INTO work_permit_checks_v2 (work_permit_id, organisation_id, checks, status) VALUES (@p, @o, '{\"Sections\":[]}', 1)", ("@p", permit), ("@o", s.OrgId));
                // The ids come back as a tuple so each test can write its own configuration for
                // the same module and states before running its job.
                return (s, module, open, closed, permit);
            }
        }

        /// <summary>
        /// Checks both fields that carry the state, the state type id and the state name, since the
        /// permit was set up with the two in step.
        /// </summary>
        static void AssertClosed(int permit, int closed)
        {
            using (var db = TestEnv.OpenDb())
            {
                // The state type id must equal the "Closed" type made in PermitPastItsEnd for this
                // organisation.
                Assert.Equal(closed, Convert.ToInt32(Scalar(db, "SELECT work_permit_state_type_id FROM work_permits_v2 WHERE id = @p", ("@p", permit))));
                Assert.Equal("Closed", (string)Scalar(db, "SELECT work_permit_state FROM work_permits_v2 WHERE id = @p", ("@p", permit)));
            }
        }

        // The organisation's Work Permit V2 lifecycle closes permits past their end: the permit in the lifecycle's
        // "from" state is moved to its closed state by the system user, and its lifecycle row (open for renewal) is written.
        [Fact]
        public void WorkPermitV2PastItsEndIsClosedByTheLifecycle()
        {
            // A lifecycle config is added on top of the common setup. Its from and to states are
            // the two types just made, with a 3-day renewal window and at most 2 renewals.
            var p = PermitPastItsEnd();
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"INSERT INTO org_module_lifecycle_configs (organisation_id, module_id, renewal_enabled, renewal_window_days, max_renewals, auto_close_enabled,
                    auto_close_from_state_type_id, auto_close_to_state_type_id, auto_close_trigger, status) VALUES (@o, @m, 1, 3, 2, 1, @f, @c, 'AutoClose', 1)",
                    ("@o", p.S.OrgId), ("@m", p.Module), ("@f", p.Open), ("@c", p.Closed));

            // Only the lifecycle auto-close event runs here; CronClosesAWorkPermitV2PastItsEnd
            // reaches the same permit through CRON_EXECUTE instead.
            Run("WORK_PERMIT_V2_LIFECYCLE_AUTO_CLOSE");

            AssertClosed(p.Permit, p.Closed);
            // A closed lifecycle row for the permit must exist with a renewal deadline set; the
            // test does not check its value.
            using (var db = TestEnv.OpenDb())
                Assert.NotNull(Scalar(db, "SELECT renewal_deadline FROM module_entity_lifecycles WHERE organisation_id = @o AND entity_id = @p AND closed_on IS NOT NULL", ("@o", p.S.OrgId), ("@p", p.Permit)));
        }

        // The cron run closes, in an organisation that shows Work Permit V2 and has permit auto close on, a permit still
        // in "Start Work" after its end.
        [Fact]
        public void CronClosesAWorkPermitV2PastItsEnd()
        {
            // Same permit setup as the lifecycle test, but no lifecycle config is written; closing
            // has to come from the PTW preference row set below.
            var p = PermitPastItsEnd();
            using (var db = TestEnv.OpenDb())
            {
                // Both preference tables are cleared for the organisation before inserting, so
                // each ends up with exactly one row for it. The preferences show Work Permit V2 as
                // visible.
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (@o, '[]', '[{\"ModuleName\":\"Work Permit V2\",\"IsVisible\":1}]')", ("@o", p.S.OrgId));
                // Only auto close is switched on; auto suspend and auto updates stay off.
                Scalar(db, "DELETE FROM ptw_organisation_preference WHERE organisation_id = @o; INSERT INTO ptw_organisation_preference (organisation_id, enable_auto_close, enable_auto_suspend, enable_auto_updates) VALUES (@o, 1, 0, 0)", ("@o", p.S.OrgId));
            }

            Run("CRON_EXECUTE");

            AssertClosed(p.Permit, p.Closed);
        }

        // An organisation whose subscription (invoice) ends in 7 days with none after it: its owner is mailed the renewal
        // reminder through the notification gateway, and the reminder is recorded with the days left.
        [Fact]
        public void SubscriptionEndingSoonGetsItsRenewalReminder()
        {
            // The address holds ten random hex characters after "renew.", which is six characters
            // long.
            string email = "renew." + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            int org;
            using (var db = TestEnv.OpenDb())
            {
                // email.Substring(6, 10) picks out exactly those ten hex characters, so the
                // organisation uid is unique per run, for example ORG-0a1b2c3d4e.
                org = Convert.ToInt32(Scalar(db, "INSERT INTO organisations (organisation_name, organisation_uid, email, status) VALUES ('Renewing Org', @u, @e, 1); SELECT LAST_INSERT_ID();",
                    ("@u", "ORG-" + email.Substring(6, 10)), ("@e", email)));
                // The invoice spans 358 days back to 7 days ahead of today's UTC date, and it is
                // the organisation's only invoice.
                Scalar(db, "INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (@o, UTC_DATE() - INTERVAL 358 DAY, UTC_DATE() + INTERVAL 7 DAY, 1)", ("@o", org));
            }

            // The renewal reminder rides on SIMPLE_EXECUTE; the check is on outgoing HTTP
            // requests, not on spooled messages.
            Run("SIMPLE_EXECUTE");

            // TestEnv.StandInRequests returns the recorded HTTP requests. One must go to a path
            // ending in /notifications with the organisation's address in its body.
            Assert.Contains(TestEnv.StandInRequests(), r => ((string)r["path"] ?? "").EndsWith("/notifications") && ((string)r["body"] ?? "").Contains(email));
            // The recorded days left must be 7, the gap between today and the invoice's end date.
            using (var db = TestEnv.OpenDb())
                Assert.Equal(7, Convert.ToInt32(Scalar(db, "SELECT renewal_days_left FROM renewal_reminders WHERE organisation_id = @o", ("@o", org))));
        }

        // Two organisations alert 7 and 30 days before a contractor's contract ends (ContractEndingAlertInDays of their
        // settings, which no route writes): of the first one's contractors, the one ending in 7 days is listed, not the one
        // ending in 30 days, the other organisation's alert date. The job counts in UTC dates.
        [Fact]
        public async System.Threading.Tasks.Task ContractExpiryListsContractsOnTheirOwnOrganisationsAlertDate()
        {
            // A second organisation with no modules is created only to hold the 30-day alert
            // setting; no contractor is added to it.
            var s = OrgSetupSession.Create("Users", "Companies");
            int other = OrgSetupSession.Create().OrgId;
            using (var db = TestEnv.OpenDb())
            {
                // Only the first organisation gets a live invoice.
                Scalar(db, "INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (@o, UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", ("@o", s.OrgId));
                // Each organisation's settings row is replaced, so ContractEndingAlertInDays is 7
                // for the first and 30 for the other.
                foreach (var (org, days) in new[] { (s.OrgId, 7), (other, 30) })
                    Scalar(db, "DELETE FROM organisation_settings WHERE organisation_id = @o; INSERT INTO organisation_settings (organisation_id, additional_settings) VALUES (@o, @a)",
                        ("@o", org), ("@a", "{\"ContractEndingAlertInDays\":" + days + "}"));
            }
            // ContractorsTests.SendForm posts the company form, and its id is read from
            // Data.Contractor.Id for the users below.
            var company = await ContractorsTests.SendForm(HttpMethod.Post, "Organisations/" + s.OrgId + "/Contractors", new { CompanyName = "Crane Hire", CompanyShortCode = "CH", IsActive = 1, SiteIds = new[] { s.SiteA } }, null, s.Token);
            var contractors = new List<int>();
            // Two contractors are added in order: the first ends 7 days from today's UTC date and
            // the second 30 days from it, so contractors[0] is the one that must be listed.
            foreach (int days in new[] { 7, 30 })
            {
                // A ten-digit mobile number: the prefix 77008 and a random five-digit number. It
                // also makes the last name and address differ between the two users.
                string mobile = "77008" + new Random().Next(10000, 99999);
                var added = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AddAllUserTypes", new { FirstName = "Cara", LastName = "Contract " + mobile, Email = "cara." + mobile + "@example.test",
                    CountryCode = "+44", MobileNumber = mobile, RoleIds = new[] { 2 }, MimetoRoleId = new[] { s.RoleId }, CompanyId = (int?)company.Body?.SelectToken("$.Data.Contractor.Id"), IncidentSitesArray = new[] { s.SiteA },
                    ResponsibleDivisionsArray = new object[0], IsActive = true, UserType = 2, ContractStartedOn = DateTime.UtcNow.Date.AddYears(-1), ContractEndsOn = DateTime.UtcNow.Date.AddDays(days) }, s.Token);
                Assert.True((string)added.Body?["Status"] == "Success", "POST AddAllUserTypes: " + TestEnv.Show(added));
                contractors.Add((int)added.Body["Data"]["User"]["Id"]);
            }
            // AddAllUserTypes stores the type's number; the job reads its name, as the job designation update stores it.
            using (var db = TestEnv.OpenDb())
                Scalar(db, "UPDATE user_organisation SET user_type = 'Contractor' WHERE organisation_id = @o AND user_type = '2'", ("@o", s.OrgId));

            // Keeps the contract-expiry events, spelled as in the code, and reads each
            // ContractExpiryNotification value. Each value is a JSON string holding an array, so
            // it is parsed again before filtering on this organisation's id.
            var listed = Run("SIMPLE_EXECUTE").Where(m => (string)m.Message["EventName"] == "CONTARACT_EXPIRY_NOTIFICATION")
                .SelectMany(m => m.Message.SelectTokens("$..[?(@.Key == 'ContractExpiryNotification')].Value").SelectMany(v => JArray.Parse((string)v)))
                .Where(c => (int)c["OrganisationId"] == s.OrgId).Select(c => (int)c["UserId"]);
            // Assert.Equal on the sequence requires exactly one entry, the 7-day contractor. The
            // 30-day one, or a duplicate, fails the test.
            Assert.Equal(new[] { contractors[0] }, listed);
        }

        // A task reminder falling due this minute: the reminder of the task, with its due date in the organisation's
        // time, is queued for the notification sender.
        [Fact]
        public void TaskReminderDueNowIsQueued()
        {
            // The task and its reminder are inserted directly; the task is due tomorrow and the
            // reminder row is the test user's.
            var s = OrgSetupSession.Create("Tasks");
            string title = "Replace fire extinguisher " + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var db = TestEnv.OpenDb())
            {
                // The task title carries a random suffix, so the assertion can only match this
                // run's reminder.
                int task = Convert.ToInt32(Scalar(db, "INSERT INTO tasks (organisation_id, task_title, task_uid, due_date, status) VALUES (@o, @t, 'TSK-RR-1', UTC_TIMESTAMP() + INTERVAL 1 DAY, 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@t", title)));
                int reminder = Convert.ToInt32(Scalar(db, "INSERT INTO task_reminders (organisation_id, task_id, user_id, notification, email, status) VALUES (@o, @t, @u, 1, '1', 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@t", task), ("@u", s.UserId)));
                // A reminder status row with status 0 and a reminder date one minute ago makes the
                // reminder due when MINUTE_EXECUTE runs.
                Scalar(db, "INSERT INTO task_reminder_status (organisation_id, task_reminder_id, task_id, user_id, reminder_status, task_reminder_date, created_on) VALUES (@o, @r, @t, @u, 0, UTC_TIMESTAMP() - INTERVAL 1 MINUTE, UTC_TIMESTAMP())",
                    ("@o", s.OrgId), ("@r", reminder), ("@t", task), ("@u", s.UserId));
            }

            var queued = Run("MINUTE_EXECUTE");

            // The title is searched anywhere in the serialised message, not under a named key.
            Assert.Contains(queued, m => (string)m.Message["EventName"] == "TASK_REMINDER_NOTIFICATION" && m.Message.ToString().Contains(title));
        }

        // Two inspections and a HIRA with a reminder falling due this minute, e-mail on as the API writes it: the
        // inspection reminders and the HIRA reminder are queued for the notification sender.
        [Fact]
        public void InspectionAndHiraRemindersDueNowAreQueued()
        {
            // A fresh organisation with both modules, and a random tag that goes into every uid
            // made below.
            var s = OrgSetupSession.Create("Inspections", "HIRA");
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            while (DateTime.UtcNow.Second > 40) System.Threading.Thread.Sleep(1000);
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"INSERT INTO inspection_types (organisation_id, inspection_type, status) VALUES (@o, 'Extinguisher', 1);
                    INSERT INTO inspections (organisation_id, site_id, created_by, inspection_type_id, uid, name, due_date, status)
                        SELECT @o, @s, @u, LAST_INSERT_ID(), CONCAT('I-', @t, '-', n), 'Extinguisher', UTC_TIMESTAMP() + INTERVAL 1 DAY, 1 FROM (SELECT 1 n UNION SELECT 2) two;
                    INSERT INTO inspection_reminders (organisation_id, inspection_id, user_id, notification, email, status) SELECT @o, id, @u, 1, 1, 1 FROM inspections WHERE organisation_id = @o;
                    INSERT INTO inspection_reminder_status (organisation_id, reminder_id, inspection_id, user_id, reminder_status, reminder_trigger_date)
                        SELECT @o, id, inspection_id, @u, 0, UTC_TIMESTAMP() FROM inspection_reminders WHERE organisation_id = @o;
                    INSERT INTO risk_assessment_types (organisation_id, name, status) VALUES (@o, 'Lifting', 1);
                    INSERT INTO risk_assessments (organisation_id, site_id, created_by, risk_assessment_type_id, uid, title, due_date, status)
                        VALUES (@o, @s, @u, LAST_INSERT_ID(), CONCAT('H-', @t), 'Lifting', UTC_TIMESTAMP() + INTERVAL 1 DAY, 1);
                    INSERT INTO risk_assessment_reminders (organisation_id, risk_assessment_id, user_id, notification, email, status) VALUES (@o, LAST_INSERT_ID(), @u, 1, 1, 1);
                    INSERT INTO risk_assessment_reminder_status (organisation_id, reminder_id, risk_assessment_id, user_id, reminder_status, reminder_trigger_date)
                        SELECT @o, id, risk_assessment_id, @u, 0, UTC_TIMESTAMP() FROM risk_assessment_reminders WHERE organisation_id = @o",
                    ("@o", s.OrgId), ("@s", s.SiteA), ("@u", s.UserId), ("@t", tag));

            // Messages are turned into text because the checks look for event names and uids
            // anywhere in them.
            var queued = Run("MINUTE_EXECUTE").Select(m => m.Message.ToString()).ToList();

            // Both inspection uids have to appear in one message, so the two inspection reminders
            // must be queued together, not split across messages.
            Assert.Contains(queued, m => m.Contains("INSPECTION_REMINDER_NOTIFICATION") && m.Contains("I-" + tag + "-1") && m.Contains("I-" + tag + "-2"));
            Assert.Contains(queued, m => m.Contains("NOTIFICATION_FOR_HIRA_REMINDER") && m.Contains("H-" + tag));
        }

        // The cron run's PPE return reminder: of two issues made through the API, the one still issued is reminded, the one
        // returned (PUT PPEIssues/{id}/Items) is not.
        [Fact]
        public async System.Threading.Tasks.Task CronRemindsTheIssuedPpeNotTheReturned()
        {
            // Everything here goes through the API: an item, two issues of it, and a return of the
            // second.
            var s = OrgSetupSession.Create("PPE Issuance");
            string org = "Organisations/" + s.OrgId;
            int item = (int)(await TestEnv.CallApi(HttpMethod.Post, org + "/PPEItems", new { ItemName = "Helmet", SiteIds = new[] { s.SiteA } }, s.Token)).Body["Data"]["PPEItemId"];
            // The status whose Position is 1 is used as the issued status, both for the issues and
            // for the return call.
            int issued = (int)(await TestEnv.CallApi(HttpMethod.Get, org + "/PPEStatus", null, s.Token)).Body["Data"].First(t => (int)t["Position"] == 1)["Id"];
            Func<System.Threading.Tasks.Task<JToken>> issue = async () => (await TestEnv.CallApi(HttpMethod.Post, org + "/PPEIssue", new { SiteId = s.SiteA, IssuedTo = s.UserId, PpeIssuanceStatusId = issued, PPEItems = new[] { new { PPEItemId = item } } }, s.Token)).Body;
            // Issue ids are read as strings because the reminders' PPEIssueId values are compared
            // as strings below.
            string kept = (string)(await issue())["Data"]["PPEIssueId"], back = (string)(await issue())["Data"]["PPEIssueId"];
            // Takes the highest PPEIssuedItemId on the first page of ten issues, taken here to be
            // the item of the later issue, back.
            int backItem = (await TestEnv.CallApi(HttpMethod.Post, org + "/PPEIssues", new { PageNumber = 0, PageLimit = 10 }, s.Token)).Body.SelectTokens("$..PPEIssuedItemId").Max(t => (int)t);
            // ReturnedStatus 1 on that item marks it returned.
            var returned = await TestEnv.CallApi(HttpMethod.Put, org + "/PPEIssues/" + back + "/Items", new { PpeIssuanceStatusId = issued, PPEItems = new[] { new { PPEIssuedItemId = backItem, PPEItemId = item, ReturnedStatus = 1 } } }, s.Token);
            Assert.True((string)returned.Body?["Status"] == "Success", "PUT PPEIssues/{id}/Items: " + TestEnv.Show(returned));

            // Each reminder's PPEIssueId is pulled from its EventArgs; a reminder without one adds
            // a null to the list.
            var reminded = Run("CRON_EXECUTE").Where(m => (string)m.Message["EventName"] == "NOTIFICATION_FOR_PPE_KIT_RETURN")
                .Select(m => (string)m.Message.SelectToken("$..[?(@.Key == 'PPEIssueId')].Value")).ToList();

            // The issue still out must be reminded and the returned one must not; other issues in
            // the run do not affect either check.
            Assert.Contains(kept, reminded);
            Assert.DoesNotContain(back, reminded);
        }

        // An organisation's task escalation matrix (page flags of its Tasks module) escalates a task still open two days
        // after its due date: the escalation is queued for the notification sender.
        [Fact]
        public void OverdueTaskIsEscalated()
        {
            var s = OrgSetupSession.Create("Tasks");
            int task;
            using (var db = TestEnv.OpenDb())
            {
                // The escalation rule is keyed by the Tasks module's id in page flags. It fires 2
                // days after the due date, for task status 1, without repeating.
                int module = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = 'Tasks' LIMIT 1"));
                string flags = "[{\"mimetoModuleId\":" + module + ",\"EscalationMatrix\":[{\"CcRoleIds\":[],\"SendDaysAfterDueDate\":2,\"RecurringDays\":0,"
                    + "\"TemplateHtmlPath\":\"Templates/TaskEscalation.html\",\"EscalateOnStatuses\":[1]}]}]";
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (@o, @f, '[]')", ("@o", s.OrgId), ("@f", flags));
                // The due date is the organisation's own date two days back, from OrgDate, so the
                // 2-day rule is met on the job's day whatever the test machine's zone.
                task = Convert.ToInt32(Scalar(db, "INSERT INTO tasks (organisation_id, task_title, task_uid, task_status, due_date, status) VALUES (@o, 'Fix the guard rail', 'TSK-RR-2', 1, @d, 1); SELECT LAST_INSERT_ID();",
                    ("@o", s.OrgId), ("@d", OrgDate(db, s.OrgId).Today.AddDays(-2))));
            }

            // Only TASK_ESCALATIONS runs; the escalation is matched by its TaskId argument, the
            // event name spelled as in the code.
            var queued = Run("TASK_ESCALATIONS");

            Assert.Contains(queued, m => (string)m.Message["EventName"] == "TASK_ESCLATION_NOTIFICATION"
                && m.Message.SelectTokens("$..[?(@.Key == 'TaskId')].Value").Any(v => (string)v == task.ToString()));
        }

        // An organisation with supervisor alerts on (page flags of its Incident Management module): a workplace injury
        // incident still pending with the injured person's supervisor past the alert gap is alerted to the supervisor
        // (queued), and its last alert time is set.
        [Fact]
        public void InjuryPendingWithTheSupervisorIsAlerted()
        {
            var s = OrgSetupSession.Create("Incident Management");
            int incident;
            using (var db = TestEnv.OpenDb())
            {
                // Supervisor alerts are turned on for the Incident Management module, with a gap
                // of 2 hours.
                int module = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = 'Incident Management' LIMIT 1"));
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (@o, @f, '[]')",
                    ("@o", s.OrgId), ("@f", "[{\"mimetoModuleId\":" + module + ",\"EnableSupervisorAlert\":true,\"SupervisorAlertTimeGapHours\":2}]"));
                // The health request names the test user as supervisor, and the incident links to
                // it, so the alert goes to that user.
                int health = Convert.ToInt32(Scalar(db, "INSERT INTO health_requests (organisation_id, supervisor_id, status) VALUES (@o, @u, 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@u", s.UserId)));
                // A status at position 1 is created and given to the incident.
                int pending = Convert.ToInt32(Scalar(db, "INSERT INTO incident_management_incident_statuses (organisation_id, position, status) VALUES (@o, 1, 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId)));
                // The incident was created 3 hours ago, one hour past the 2-hour gap, and has no
                // previous alert time.
                incident = Convert.ToInt32(Scalar(db, "INSERT INTO incident_management_incidents (organisation_id, associated_health_id, status_id, status, created_on) VALUES (@o, @h, @s, 1, UTC_TIMESTAMP() - INTERVAL 3 HOUR); SELECT LAST_INSERT_ID();",
                    ("@o", s.OrgId), ("@h", health), ("@s", pending)));
            }

            var queued = Run("HALF_HOURLY_EXECUTE");

            Assert.Contains(queued, m => (string)m.Message["EventName"] == "SUPERVISOR_ALERT_WORKPLACE_INJURY_INCIDENT"
                && m.Message.SelectTokens("$..[?(@.Key == 'IncidentId')].Value").Any(v => (string)v == incident.ToString()));
            using (var db = TestEnv.OpenDb())
                Assert.NotNull(Scalar(db, "SELECT last_alert_sent_on FROM incident_management_incidents WHERE id = @i", ("@i", incident)));
        }

        // An organisation whose Health module reminds a role of its draft health records: a user of that role with a
        // draft record gets the reminder (queued) naming it.
        [Fact]
        public void DraftHealthRecordsAreRemindedToTheirAuthor()
        {
            var s = OrgSetupSession.Create("Health");
            int record;
            using (var db = TestEnv.OpenDb())
            {
                // The reminder config names the session's role and health status 1, which the
                // record below has.
                int module = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = 'Health' LIMIT 1"));
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (@o, @f, '[]')", ("@o", s.OrgId),
                    ("@f", "[{\"mimetoModuleId\":" + module + ",\"DraftHealthRecordReminderConfig\":{\"Roles\":[" + s.RoleId + "],\"HealthRecordStatuses\":[1]}}]"));
                // The user's membership is set active and given the configured role, so the user
                // falls under the reminder's role list.
                Scalar(db, "UPDATE user_organisation SET status = 1 WHERE user_id = @u AND organisation_id = @o", ("@u", s.UserId), ("@o", s.OrgId));
                Scalar(db, "INSERT INTO user_mimeto_role (user_id, org_id, mimeto_role_id) VALUES (@u, @o, @r)", ("@u", s.UserId), ("@o", s.OrgId), ("@r", s.RoleId));
                // One draft record initiated by the test user.
                record = Convert.ToInt32(Scalar(db, "INSERT INTO health_requests (organisation_id, initiated_by, health_status_id, status) VALUES (@o, @u, 1, 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@u", s.UserId)));
            }

            // Only HEALTH_RECORDS_CRON runs; the reminder is picked out by the user's id among its
            // arguments.
            var queued = Run("HEALTH_RECORDS_CRON");

            var reminder = queued.Select(m => m.Message).FirstOrDefault(m => (string)m["EventName"] == "DRAFT_HEALTH_RECORD_REMINDER"
                && m.SelectTokens("$..[?(@.Key == 'UserId')].Value").Any(v => (string)v == s.UserId.ToString()));
            Assert.True(reminder != null, "no draft reminder queued");
            // The ids are compared as exact text, so the reminder must list this one record and
            // nothing else.
            Assert.Equal("[" + record + "]", (string)reminder.SelectTokens("$..[?(@.Key == 'DraftHealthRecordIds')].Value").First());
        }

        // The training organisation named by the .env (BRIDAZA_ORG_ID), with nominations on: its batches starting the day
        // after tomorrow get the nomination reminder and those starting tomorrow the overdue one (queued in bulk).
        [Fact]
        public void BatchesStartingSoonGetNominationReminders()
        {
            var s = OrgSetupSession.Create("Courses");
            int soon, tomorrow;
            using (var db = TestEnv.OpenDb())
            {
                // The nomination button flag is on in page flags for this organisation.
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (@o, '[{\"EnableTniNominationButton\":true}]', '[]')", ("@o", s.OrgId));
                int course = Convert.ToInt32(Scalar(db, "INSERT INTO courses (organisation_id, status) VALUES (@o, 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId)));
                // Start dates are stored in UTC: 10:00 of the organisation's day after tomorrow and of its tomorrow.
                var (zone, today) = OrgDate(db, s.OrgId);
                // Converts 10:00 on a day of the organisation's calendar to UTC. In a zone five
                // and a half hours ahead, 10:00 local is 04:30 UTC on the same day.
                Func<int, DateTime> startsIn = days => TimeZoneInfo.ConvertTimeToUtc(today.AddDays(days).AddHours(10), zone);
                // B1 starts in two days, and B2 below starts tomorrow; both are SCHEDULED with the
                // same identification id of 5.
                soon = Convert.ToInt32(Scalar(db, "INSERT INTO course_batches (course_id, batch_name, training_need_identification_id, start_date, batch_status, status) VALUES (@c, 'B1', 5, @d, 'SCHEDULED', 1); SELECT LAST_INSERT_ID();", ("@c", course), ("@d", startsIn(2))));
                tomorrow = Convert.ToInt32(Scalar(db, "INSERT INTO course_batches (course_id, batch_name, training_need_identification_id, start_date, batch_status, status) VALUES (@c, 'B2', 5, @d, 'SCHEDULED', 1); SELECT LAST_INSERT_ID();", ("@c", course), ("@d", startsIn(1))));
            }

            // The organisation id is handed to the program only through the temporary .env, which
            // is deleted again after the run.
            var queued = RunWithDotEnv("BRIDAZA_ORG_ID=" + s.OrgId + "\n", "BATCH_REMINDER_CRON");

            // Returns the first BatchesList value of the named event, or null if that event was
            // not queued.
            Func<string, string> batches = name => (string)queued.Select(m => m.Message).Where(m => (string)m["EventName"] == name)
                .SelectMany(m => m.SelectTokens("$..[?(@.Key == 'BatchesList')].Value")).FirstOrDefault();
            // Falling back to an empty string lets Assert.Contains report a missing event as a
            // failed match instead of a null argument.
            Assert.Contains("\"BatchId\":" + soon, batches("TRAINING_NOMINATION_REMINDER") ?? "");
            Assert.Contains("\"BatchId\":" + tomorrow, batches("TRAINING_NOMINATION_REMINDER_OVERDUE") ?? "");
        }

        // An organisation that reminds of permits (PTW) 30 minutes before they close: its online permit ending in 30
        // minutes is queued on the PTW closure reminder topic.
        [Fact]
        public void PermitClosingSoonIsReminded()
        {
            var s = OrgSetupSession.Create("Permit To Work");
            string uid = "PTW-RR-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var db = TestEnv.OpenDb())
            {
                // Online permits with status 1 are to be reminded 30 minutes before they close;
                // auto close, suspend and updates stay off.
                Scalar(db, "DELETE FROM ptw_organisation_preference WHERE organisation_id = @o; INSERT INTO ptw_organisation_preference (organisation_id, enable_auto_close, enable_auto_suspend, enable_auto_updates, ptw_preferences) VALUES (@o, 0, 0, 0, '{\"PtwReminderForClosingInMinutes\":30,\"ClosableStatus\":[1]}')", ("@o", s.OrgId));
                // The end is split into DATE and TIME columns, both taken from the same instant 30
                // minutes ahead.
                Scalar(db, @"INSERT INTO permit_to_work (organisation_id, site_id, ptw_uid, ptw_status, is_online, status, ptw_end_date, ptw_end_time)
                    VALUES (@o, @s, @u, 1, 1, 1, DATE(UTC_TIMESTAMP() + INTERVAL 30 MINUTE), TIME(UTC_TIMESTAMP() + INTERVAL 30 MINUTE))", ("@o", s.OrgId), ("@s", s.SiteA), ("@u", uid));
            }

            var queued = Run("CRON_EXECUTE_FOR_PTW_CLOSURE");

            // The topic is checked by its exact name, together with the event name and the permit
            // uid.
            Assert.Contains(queued, m => m.Topic == "ptw_reminder_for_closure" && (string)m.Message["EventName"] == "REMINDER_NOTIFICATION_FOR_PTW_CLOSURE" && m.Message.ToString().Contains(uid));
        }

        // The monthly run writes each field staff member's statistics of the incidents they resolved last month: their
        // count and the fewest, most and total days taken.
        [Fact]
        public void MonthlyRunWritesFieldStaffStatistics()
        {
            var s = OrgSetupSession.Create("Incidents");
            // @start is the first day of last month in UTC. The two incidents took 3 − 1 = 2 and 6
            // − 2 = 4 days to resolve, both assigned to the test user.
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"SET @start = DATE_FORMAT(UTC_DATE() - INTERVAL 1 MONTH, '%Y-%m-01');
                    INSERT INTO incidents (organisation_id, user_id, assigned_to, status, created, resolved_on) VALUES
                    (@o, @u, @u, 1, @start + INTERVAL 1 DAY, @start + INTERVAL 3 DAY),
                    (@o, @u, @u, 1, @start + INTERVAL 2 DAY, @start + INTERVAL 6 DAY)", ("@o", s.OrgId), ("@u", s.UserId));

            Run("MONTHLY_EXECUTE");

            using (var db = TestEnv.OpenDb())
            using (var reader = new MySqlCommand("SELECT total_resolved_incidents, min_resolved_days, max_resolved_days, total_resolved_days FROM fieldstaff_stats WHERE organisation_id = " + s.OrgId + " AND user_id = " + s.UserId, db).ExecuteReader())
            {
                Assert.True(reader.Read(), "no field staff statistics written");
                // Expected count 2, fewest days 2, most 4 and total 2 + 4 = 6, read as integers in
                // the same column order.
                Assert.Equal(new[] { 2, 2, 4, 6 }, Enumerable.Range(0, 4).Select(i => Convert.ToInt32(reader.GetValue(i))).ToArray());
            }
        }

        // An organisation with the weekly summary e-mail on, sent to its testing recipients: a summary of each site is
        // queued for them.
        [Fact]
        public void WeeklySummaryIsQueuedForEachSite()
        {
            var s = OrgSetupSession.Create("Incidents");
            string email = "weekly." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            using (var db = TestEnv.OpenDb())
            {
                // The summary e-mail is switched on in the organisation's preferences.
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences, enable_summary_email) VALUES (@o, '[]', '[]', 1)", ("@o", s.OrgId));
                // The test user is linked to both sites, so a summary is expected for each.
                Scalar(db, "INSERT INTO incident_sites (incident_location_id, user_id) VALUES (@a, @u), (@b, @u)", ("@a", s.SiteA), ("@b", s.SiteB), ("@u", s.UserId));
                // Summary e-mail 1 is configured with no roles, and the testing recipients send it
                // to the random address for the test user.
                Scalar(db, "INSERT INTO organisation_settings (organisation_id, additional_settings, created, modified) VALUES (@o, @a, UTC_TIMESTAMP(), UTC_TIMESTAMP())", ("@o", s.OrgId),
                    ("@a", "{\"SummaryEmail\":[{\"SummaryEmailId\":1,\"RolesToSend\":[],\"EmailTemplateHtmlPath\":\"WeeklySummary.html\"}],"
                        + "\"TestingRecipents\":[{\"UserId\":" + s.UserId + ",\"RecepientEmailAddress\":[\"" + email + "\"]}]}"));
            }

            var queued = Run("WEEKLY_SUMMARY");

            // The summary is found by its event name and the random address appearing anywhere in
            // it.
            var summary = queued.Select(m => m.Message).FirstOrDefault(m => (string)m["EventName"] == "WEEKLY_SUMMARY_EMAIL_NOTIFICATION" && m.ToString().Contains(email));
            Assert.True(summary != null, "no weekly summary queued for " + email);
            // Both "North " and "South " must appear in the one message found.
            Assert.Contains("North ", summary.ToString());
            Assert.Contains("South ", summary.ToString());
        }

        // An organisation with the monthly report e-mail on for outside recipients: the report of its sites for last month
        // is queued for them.
        [Fact]
        public void MonthlyReportIsQueuedForOutsideRecipients()
        {
            var s = OrgSetupSession.Create("Incidents");
            string email = "monthly." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            using (var db = TestEnv.OpenDb())
            {
                Scalar(db, "DELETE FROM organisation_preferences WHERE org_id = @o; INSERT INTO organisation_preferences (org_id, page_flags, preferences, enable_summary_email) VALUES (@o, '[]', '[]', 1)", ("@o", s.OrgId));
                // Only SiteA is linked this time.
                Scalar(db, "INSERT INTO incident_sites (incident_location_id, user_id) VALUES (@a, @u)", ("@a", s.SiteA), ("@u", s.UserId));
                // Summary e-mail 2 sends to the random address through ExternalUserEmails, with no
                // roles.
                Scalar(db, "INSERT INTO organisation_settings (organisation_id, additional_settings, created, modified) VALUES (@o, @a, UTC_TIMESTAMP(), UTC_TIMESTAMP())", ("@o", s.OrgId),
                    ("@a", "{\"SummaryEmail\":[{\"SummaryEmailId\":2,\"RolesToSend\":[],\"EmailTemplateHtmlPath\":\"MonthlyReport.html\",\"ExternalUserEmails\":[\"" + email + "\"]}]}"));
            }

            var queued = Run("MONTHLY_SUMMARY");

            // The report is found by its event name and the address, as with the weekly summary.
            var report = queued.Select(m => m.Message).FirstOrDefault(m => (string)m["EventName"] == "MONTHLY_SUMMARY_EMAIL_NOTIFICATION" && m.ToString().Contains(email));
            Assert.True(report != null, "no monthly report queued for " + email);
            // Only "North " is checked, since one site is linked.
            Assert.Contains("North ", report.ToString());
        }

        // An organisation whose report configuration sends a role its open tasks: the weekly run, and the daily run, queue
        // a report mail to the user of that role listing the task.
        [Theory]
        [InlineData("WEEKLY_REPORTS_REMINDERS", "WEEKLY_REPORT_EMAIL_NOTIFICATION")]
        [InlineData("DAILY_REPORTS_REMINDERS", "DAILY_REPORT_EMAIL_NOTIFICATION")]
        public void ReportOfOpenTasksIsQueuedForTheRole(string job, string eventName)
        {
            var s = OrgSetupSession.Create("Tasks");
            string uid = "TSK-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string email;
            using (var db = TestEnv.OpenDb())
            {
                int module = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = 'Tasks' LIMIT 1"));
                // The expected recipient is read from the users table, because the session does
                // not return the user's e-mail.
                email = (string)Scalar(db, "SELECT email FROM users WHERE id = @u", ("@u", s.UserId));
                // The user is given the configured role, which ReportConfiguration names below.
                Scalar(db, "INSERT INTO user_mimeto_role (user_id, org_id, mimeto_role_id) VALUES (@u, @o, @r)", ("@u", s.UserId), ("@o", s.OrgId), ("@r", s.RoleId));
                // The report covers the Tasks module for that role, counts status 1 as pending,
                // and takes data from all sites.
                Scalar(db, "INSERT INTO organisation_settings (organisation_id, additional_settings, created, modified) VALUES (@o, @a, UTC_TIMESTAMP(), UTC_TIMESTAMP())", ("@o", s.OrgId),
                    ("@a", "{\"ReportConfiguration\":[{\"ModuleId\":" + module + ",\"MimetoRoleId\":[" + s.RoleId + "],\"PendingForAllStatusIds\":[1],\"IsGetDataFromAllSites\":true}]}"));
                // An open task with a random uid, created yesterday and due in three days, so the
                // report must list it.
                Scalar(db, "INSERT INTO tasks (organisation_id, site_id, task_title, task_uid, task_status, due_date, created_on, status) VALUES (@o, @s, 'Inspect the crane', @t, 1, UTC_TIMESTAMP() + INTERVAL 3 DAY, UTC_TIMESTAMP() - INTERVAL 1 DAY, 1)",
                    ("@o", s.OrgId), ("@s", s.SiteA), ("@t", uid));
            }

            // The theory runs this test twice, once for the weekly job and once for the daily one,
            // each with the event name it must queue.
            var queued = Run(job);

            // The recipient address and the task uid have to appear in the same message.
            Assert.Contains(queued, m => (string)m.Message["EventName"] == eventName && m.Message.ToString().Contains(email) && m.Message.ToString().Contains(uid));
        }

        // The midnight run writes each user's distance travelled over the last day's attendance (check-ins and check-outs,
        // routed through the maps service stand-in) and its path; and closes the daily inspection due today (next
        // inspection tracking on) in the "Closed" status that switching Inspections on gave the organisation.
        [Fact]
        public async System.Threading.Tasks.Task MidnightRunWritesTheDistanceTravelled()
        {
            var s = OrgSetupSession.Create("Attendance", "Inspections", "Organisations");
            // A single attendance row, checked in 10 hours ago and out 2 hours ago, with
            // coordinates for each end.
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"INSERT INTO attendance (user_id, organisation_id, check_in_time, check_in_latitude, check_in_longitude, check_out_time, check_out_latitude, check_out_longitude, status)
                    VALUES (@u, @o, UTC_TIMESTAMP() - INTERVAL 10 HOUR, 12.9716, 77.5946, UTC_TIMESTAMP() - INTERVAL 2 HOUR, 13.0827, 80.2707, 1)", ("@u", s.UserId), ("@o", s.OrgId));
            // The Inspections module id is read from the API's module list by name.
            int module = (int)(await TestEnv.CallApi(HttpMethod.Get, "AccessControl/Modules", null, s.Token)).Body.SelectTokens("$..[?(@.Name == 'Inspections')].Id").First();
            // Inspections is switched on for the organisation through the API rather than in the
            // database, so the organisation gets the inspection statuses that switching on
            // creates.
            var switched = await TestEnv.CallApi(HttpMethod.Put, "Dashboard/UpdateOrganisation/" + s.OrgId, new { Id = s.OrgId, OrganisationName = "Midnight " + s.OrgId, Modules = new[] { new { Id = module, ModuleName = "Inspections", IsVisible = 1 } } }, s.Token);
            Assert.True((string)switched.Body?["Status"] == "Success", "PUT Dashboard/UpdateOrganisation: " + TestEnv.Show(switched));
            // Next inspection tracking is turned on in the module's page flags.
            await s.AddPageFlagAsStaff(new JObject { ["mimetoModuleId"] = module, ["EnableNextInspectionTrackingReminder"] = true });
            string org = "Organisations/" + s.OrgId + "/";
            // The inspection type is daily and published for SiteA, so the inspection created next
            // follows that daily frequency.
            var type = await TestEnv.CallApi(HttpMethod.Post, org + "InspectionType", new { InspectionTypeName = "Daily walk", Frequency = "Daily", SiteIds = new[] { s.SiteA }, SaveStatus = "Published" }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST InspectionType: " + TestEnv.Show(type));
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "Inspection", new { InspectionTypeId = (int)type.Body["Data"]["InspectionTypeId"], OrganisationId = s.OrgId, SiteId = s.SiteA }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Inspection: " + TestEnv.Show(created));
            // The new inspection's id is read from Data.Id.
            int inspection = (int)created.Body["Data"]["Id"];
            // Raised a day ago, so the daily inspection is due today.
            using (var db = TestEnv.OpenDb())
                Scalar(db, "UPDATE inspections SET created_on = created_on - INTERVAL 1 DAY WHERE id = @i", ("@i", inspection));

            Run("MIDNIGHT_EXECUTE");

            using (var db = TestEnv.OpenDb())
            {
                // Bengaluru to Chennai, as the crow flies: about 290 km.
                object kms = Scalar(db, "SELECT kms_travelled FROM user_attendance_stats WHERE user_id = @u AND organisation_id = @o", ("@u", s.UserId), ("@o", s.OrgId));
                Assert.True(kms != null, "no attendance statistics written");
                Assert.InRange(Convert.ToDouble(kms), 250, 330);
                // The path is read by user alone and must be a non-empty string.
                Assert.False(string.IsNullOrEmpty((string)Scalar(db, "SELECT google_maps_polyline FROM user_attendance_stats WHERE user_id = @u", ("@u", s.UserId))));
                // The "Closed" status id is read back for this organisation, and the inspection
                // must now hold that id.
                object closed = Scalar(db, "SELECT id FROM inspection_statuses WHERE organisation_id = @o AND name = 'Closed'", ("@o", s.OrgId));
                Assert.True(closed != null, "no Closed inspection status");
                Assert.Equal(Convert.ToInt32(closed), Convert.ToInt32(Scalar(db, "SELECT inspection_status_id FROM inspections WHERE id = @i", ("@i", inspection))));
            }
        }

        // An organisation with the Inspection V2 next-inspection reminder on (page flags of the module): its weekly
        // inspection raised seven days ago is due again today, and the midnight run queues the reminder for its creator.
        [Fact]
        public async System.Threading.Tasks.Task MidnightRunRemindsTheInspectionV2DueAgain()
        {
            var s = OrgSetupSession.Create("Inspection V2");
            // WorkflowRecordJob.AddWorkflow is called for the module before any inspection is
            // created.
            WorkflowRecordJob.AddWorkflow(s, "Inspection V2");
            int module, category;
            using (var db = TestEnv.OpenDb())
            {
                module = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = 'Inspection V2' LIMIT 1"));
                // A category of the Inspection V2 module for the new organisation; the inspection
                // is created in it.
                category = Convert.ToInt32(Scalar(db, "INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status) VALUES (@o, @m, 'Scaffold', 'SC', 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId), ("@m", module)));
            }
            // The next-inspection reminder is turned on in the module's page flags.
            await s.AddPageFlagAsStaff(new JObject { ["mimetoModuleId"] = module, ["EnableNextInspectionReminderNotification"] = true });
            // A single check named Frequency with the value Weekly sets how often the inspection
            // comes round.
            var checks = new { Sections = new[] { new { SectionId = 1, Checks = new[] { new { Id = "f1", Check = "Frequency", Type = "select", Value = "Weekly" } } } } };
            // The inspection is created through the API with StartTrigger Create.
            var created = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/InspectionV2", new { SiteId = s.SiteA, CategoryId = category, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST InspectionV2: " + TestEnv.Show(created));
            int inspection = (int)created.Body["Data"]["InspectionId"];
            using (var db = TestEnv.OpenDb())
                Scalar(db, "UPDATE inspections_v2 SET created_on = created_on - INTERVAL 7 DAY WHERE id = @i", ("@i", inspection));

            var queued = Run("MIDNIGHT_EXECUTE");

            // The reminder value is a JSON string; it is parsed and searched for an InspectionId
            // equal to this inspection's id.
            Assert.Contains(queued, m => (string)m.Message["EventName"] == "NEXT_INSPECTION_V2_CREATION_NOTIFICATION"
                && m.Message.SelectTokens("$..[?(@.Key == 'NextInspectionV2CreationReminder')].Value").Any(v => JObject.Parse((string)v).SelectTokens("$..InspectionId").Any(i => (int)i == inspection)));
        }

        // A course scheduled daily from yesterday (the job's day is UTC's) with two trainers at a site (the owner and a
        // user who signed up elsewhere): the midnight run makes one batch per trainer, each notified by its id to its own
        // trainer.
        [Fact]
        public async System.Threading.Tasks.Task MidnightRunNotifiesEachScheduledBatchToItsOwnTrainer()
        {
            var s = OrgSetupSession.Create("Courses", "Training register");
            // A second session is created only for its user, who becomes the second trainer.
            var trainer = OrgSetupSession.Create();
            using (var db = TestEnv.OpenDb())
            {
                // A live invoice for the course organisation.
                Scalar(db, "INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (@o, UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", ("@o", s.OrgId));
                // Both the owner and the other user are linked to SiteA, the site of the schedule.
                Scalar(db, "INSERT INTO incident_sites (incident_location_id, user_id) VALUES (@a, @u), (@a, @t)", ("@a", s.SiteA), ("@u", s.UserId), ("@t", trainer.UserId));
                // The system user is created if missing, as in PermitPastItsEnd.
                if (Scalar(db, "SELECT id FROM users WHERE user_uid = 'SYSTEM_USER_001'") == null)
                    Scalar(db, "INSERT INTO users (first_name, last_name, display_name, user_uid, status) VALUES ('System', 'User', 'System User', 'SYSTEM_USER_001', 1)");
            }
            // The schedule starts on yesterday's UTC date, with Frequency 1, one session, and both
            // users as faculty at SiteA.
            string request = Newtonsoft.Json.JsonConvert.SerializeObject(new { CourseName = "Crane signals", CourseShortCode = "CS" + Guid.NewGuid().ToString("N").Substring(0, 5), IsOnlineTraining = false, CourseHrs = 2, CourseDays = 1, BatchSize = 10, SiteIds = new[] { s.SiteA },
                CourseSchedule = new[] { new { StartDate = DateTime.UtcNow.Date.AddDays(-1).ToString("yyyy-MM-dd"), Frequency = 1, NumberOfSessions = 1, FacultyUserIds = new[] { s.UserId, trainer.UserId }, SiteIds = new[] { s.SiteA } } } });
            var created = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Courses", (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent(request), "Request" } }), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Courses with a schedule: " + TestEnv.Show(created));
            // The course id is read from Data.Course.Id and used to filter the notifications.
            int course = (int)created.Body["Data"]["Course"]["Id"];

            // Each AllBatchFacultyNotifications value is a JSON string holding an array; it is
            // parsed and kept only for this course.
            var notified = Run("MIDNIGHT_EXECUTE").Where(m => (string)m.Message["EventName"] == "NEW_BATCH_CREATION")
                .SelectMany(m => m.Message.SelectTokens("$..[?(@.Key == 'AllBatchFacultyNotifications')].Value").SelectMany(v => JArray.Parse((string)v)))
                .Where(n => (int?)n["CourseId"] == course).ToList();
            // Both lists are sorted, so exactly one notification per trainer is required, in any
            // order.
            Assert.Equal(new[] { s.UserId, trainer.UserId }.OrderBy(i => i), notified.Select(n => (int)n["FacultyUserId"]).OrderBy(i => i));
            using (var db = TestEnv.OpenDb())
                Assert.All(notified, n => Assert.Equal((int?)n["FacultyUserId"], Scalar(db, "SELECT MAX(user_id) FROM batch_faculties WHERE batch_id = @b", ("@b", (int?)n["BatchId"])) as int?));
        }

        // The hourly run counts the day's permits (PTW) of each site, job type and status into ptw_statuses_stats, past an
        // organisation without a time zone.
        [Fact]
        public void HourlyRunCountsTheDaysPermits()
        {
            // An organisation without a time zone is inserted first, so the run meets it while
            // counting; the test then expects the run still to finish with exit code 0.
            using (var db = TestEnv.OpenDb())
                Scalar(db, "INSERT INTO organisations (organisation_name, status) VALUES ('No time zone', 1)");
            var s = OrgSetupSession.Create("Permit To Work");
            using (var db = TestEnv.OpenDb())
                Scalar(db, @"INSERT INTO permit_to_work (organisation_id, site_id, company_id, ptw_uid, ptw_status, status, created_on) VALUES
                        (@o, @s, 4, 'PTW-S-1', 3, 1, UTC_TIMESTAMP()), (@o, @s, 4, 'PTW-S-2', 3, 1, UTC_TIMESTAMP());
                    INSERT INTO permit_to_work_job_types (permit_to_work_id, job_type_id, status) SELECT id, 8, 1 FROM permit_to_work WHERE organisation_id = @o",
                    ("@o", s.OrgId), ("@s", s.SiteA));

            Run("HOURLY_EXECUTE");

            // Both permits must be counted in one row for this site, job type 8 and status 3,
            // dated today in UTC.
            using (var db = TestEnv.OpenDb())
                Assert.Equal(2, Convert.ToInt32(Scalar(db, "SELECT total_ptws FROM ptw_statuses_stats WHERE organisation_id = @o AND location_id = @s AND job_type_id = 8 AND ptw_status_id = 3 AND stats_date = UTC_DATE()",
                    ("@o", s.OrgId), ("@s", s.SiteA))));
        }

        // The attendance sheet reading (OCR) job of a batch whose sheet is not a picture has nothing to read: the job is
        // taken off the pending list.
        [Fact]
        public void AttendanceJobWithoutAPictureIsClosed()
        {
            var s = OrgSetupSession.Create("Courses");
            int job;
            using (var db = TestEnv.OpenDb())
            {
                int course = Convert.ToInt32(Scalar(db, "INSERT INTO courses (organisation_id, status) VALUES (@o, 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId)));
                // The attendance sheet is a .pdf path on a SCHEDULED batch.
                int batch = Convert.ToInt32(Scalar(db, "INSERT INTO course_batches (course_id, batch_name, attendance_sheet_path, created_by, start_date, batch_status, status) VALUES (@c, 'B3', 'attendance/sheet.pdf', @u, UTC_TIMESTAMP(), 'SCHEDULED', 1); SELECT LAST_INSERT_ID();", ("@c", course), ("@u", s.UserId)));
                // A pending job with status 1; after the run it must be 0.
                job = Convert.ToInt32(Scalar(db, "INSERT INTO batch_attendance_ocr_jobs (batch_id, status, created_on) VALUES (@b, 1, UTC_TIMESTAMP()); SELECT LAST_INSERT_ID();", ("@b", batch)));
            }

            Run("BATCH_ATTENDANCE_CRON");

            using (var db = TestEnv.OpenDb())
                Assert.Equal(0, Convert.ToInt32(Scalar(db, "SELECT status FROM batch_attendance_ocr_jobs WHERE id = @j", ("@j", job))));
        }

        // The hourly run raises, for an asset whose usage passed its maintenance limit, the inspection the limit names at
        // the asset's site, and records the alert.
        [Fact]
        public void AssetPastItsUsageLimitGetsAnInspection()
        {
            var s = OrgSetupSession.Create("Assets");
            int asset;
            using (var db = TestEnv.OpenDb())
            {
                // The asset sits at SiteA through asset_locations, the site the new inspection
                // must get.
                asset = Convert.ToInt32(Scalar(db, "INSERT INTO assets (organisation_id, name, status) VALUES (@o, 'Crane 7', 1); SELECT LAST_INSERT_ID();", ("@o", s.OrgId)));
                Scalar(db, "INSERT INTO asset_locations (asset_id, location_id, status) VALUES (@a, @s, 1)", ("@a", asset), ("@s", s.SiteA));
                // The usage limit is 100, last serviced at 0, with no alert sent yet; module 29
                // and category 5 name the inspection to raise.
                Scalar(db, @"INSERT INTO usage_maintenance (asset_id, organisation_id, usage_limit, unit_id, last_serviced_at, is_reminder_alert_sent, mimeto_module_id, module_category_id, status)
                    VALUES (@a, @o, 100, 1, 0, 0, 29, 5, 1)", ("@a", asset), ("@o", s.OrgId));
                // A recorded usage of 150 is 150 − 0 = 150 since the last service, over the limit
                // of 100.
                Scalar(db, "INSERT INTO asset_usage (asset_id, organisation_id, asset_usage, unit_id, recorded_on, status) VALUES (@a, @o, 150, 1, UTC_TIMESTAMP(), 1)", ("@a", asset), ("@o", s.OrgId));
            }

            Run("HOURLY_EXECUTE");

            using (var db = TestEnv.OpenDb())
            {
                Assert.Equal(s.SiteA, Convert.ToInt32(Scalar(db, "SELECT site_id FROM inspections WHERE asset_id = @a AND organisation_id = @o", ("@a", asset), ("@o", s.OrgId))));
                // The alert must record the usage value of 150.
                Assert.Equal(150m, Convert.ToDecimal(Scalar(db, "SELECT usage_value FROM usage_maintenance_alerts WHERE asset_id = @a", ("@a", asset))));
            }
        }

        // The weekly presentation of the organisation named by the .env (GALBETIA_ORG_ID): made by the assistant
        // (stand-in), saved as a file, and its mail event queued with the file.
        [Fact]
        public void WeeklyPresentationIsMadeAndItsMailQueued()
        {
            var s = OrgSetupSession.Create("Brirovel Chatbot");
            // Both the organisation and the user are passed through the temporary .env; the run
            // uses no other setup.
            var queued = RunWithDotEnv("GALBETIA_ORG_ID=" + s.OrgId + "\nGALBETIA_USER_ID=" + s.UserId + "\n", "PRESENTATION_CRON");

            // The event is matched by its name and by the organisation id appearing as a quoted
            // string anywhere in the message.
            var sent = queued.Select(m => m.Message).FirstOrDefault(m => (string)m["EventName"] == "NOTIFICATION_FOR_WEEKLY_PRESENTATION_REPORT"
                && m.ToString().Contains("\"" + s.OrgId + "\""));
            Assert.True(sent != null, "no presentation event queued: " + string.Join("\n", queued.Select(m => m.Message.ToString())));
            string file = (string)sent.SelectTokens("$..[?(@.Key == 'FilePath')].Value").FirstOrDefault();
            // The file must exist on this machine and begin with "%PDF", the header of a PDF file.
            Assert.True(file != null && File.Exists(file) && File.ReadAllText(file).StartsWith("%PDF"), "no presentation file " + file);
        }
    }
}
