using System;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// The RenewalReminder (002) PTW jobs, run as the program runs (out/reminder's exe with the event name): the
    /// auto suspend and auto close of CRON_EXECUTE and the pending-with reminder of MINUTE_EXECUTE, on the permits of an
    /// organisation made through the API.
    /// </summary>
    public class PtwReminderTests
    {
        const string Exe = "out/reminder/IncidentReporter.RenewalReminder.exe";

        /// <summary>Runs the event with a spool folder of its own; returns the text of what it queued.</summary>
        static string Run(string evt)
        {
            string spool = Path.Combine(TestEnv.Root, ".run", "ptw-spool-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string previous = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool);
            try
            {
                var run = TestEnv.RunProgram(Exe, new[] { evt });
                Assert.True(run.ExitCode == 0, evt + " exit " + run.ExitCode + ": " + run.Output);
                return Directory.Exists(spool)
                    ? string.Join("\n", Directory.GetFiles(spool, "*", SearchOption.AllDirectories).Select(File.ReadAllText))
                    : "";
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", previous); }
        }

        static object Scalar(string sql, params (string, object)[] args)
        {
            using (var db = TestEnv.OpenDb())
            using (var cmd = new MySqlCommand(sql, db))
            {
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>An organisation with these permit preferences, and the system user the jobs act as.</summary>
        static OrgSetupSession Org(int autoClose, int autoSuspend, string preferences)
        {
            var s = OrgSetupSession.Create("Permit To Work");
            if (Scalar("SELECT id FROM users WHERE user_uid = 'SYSTEM_USER_001'") == null)
                Scalar("INSERT INTO users (first_name, last_name, display_name, user_uid, status) VALUES ('System', 'User', 'System User', 'SYSTEM_USER_001', 1)");
            Scalar("DELETE FROM ptw_organisation_preference WHERE organisation_id = @o; INSERT INTO ptw_organisation_preference (organisation_id, enable_auto_close, enable_auto_suspend, enable_auto_updates, ptw_preferences) VALUES (@o, @c, @s, 0, @p)",
                ("@o", s.OrgId), ("@c", autoClose), ("@s", autoSuspend), ("@p", preferences));
            return s;
        }

        /// <summary>A permit in a status (WorkPermitStatus number) over these days (from today) and times of day.</summary>
        static int Permit(OrgSetupSession s, int status, int fromDay, int toDay, string startTime, string endTime, int? issuer = null)
        {
            return Convert.ToInt32(Scalar(@"INSERT INTO permit_to_work (organisation_id, site_id, ptw_uid, ptw_status, is_online, status, ptw_version,
                    ptw_start_date, ptw_end_date, ptw_start_time, ptw_end_time, issuer_assigned_to)
                VALUES (@o, @s, @u, @st, 1, 1, 1, UTC_DATE() + INTERVAL @f DAY, UTC_DATE() + INTERVAL @t DAY, @a, @b, @i); SELECT LAST_INSERT_ID();",
                ("@o", s.OrgId), ("@s", s.SiteA), ("@u", "PTW-" + Guid.NewGuid().ToString("N").Substring(0, 6)), ("@st", status),
                ("@f", fromDay), ("@t", toDay), ("@a", startTime), ("@b", endTime), ("@i", (object)issuer ?? DBNull.Value)));
        }

        static int Status(int permit) => Convert.ToInt32(Scalar("SELECT ptw_status FROM permit_to_work WHERE id = @p", ("@p", permit)));

        static string History(int permit) => (string)Scalar("SELECT CONCAT(ptw_status, ' ', comments) FROM ptw_history WHERE entity_id = @p AND entity_type = 1", ("@p", permit));

        // Auto suspend: a live (Reviewed) permit past today's end time is temporarily suspended (16); one whose end time
        // is still ahead stays as it is.
        [Fact]
        public void CronSuspendsALivePermitPastTodaysEndTime()
        {
            var s = Org(0, 1, "{}");
            int overdue = Permit(s, 4, -1, 1, "00:00:00", "00:00:01");
            int running = Permit(s, 4, -1, 1, "00:00:00", "23:59:59");
            // A permit whose validation was requested today, after its end time, is due at tomorrow's end: it stays requested (14).
            int validating = Permit(s, 14, -1, 1, "00:00:00", "00:00:01");
            Scalar("INSERT INTO ptw_validations (ptw_id, requested_on, created_on) VALUES (@p, UTC_TIMESTAMP(), UTC_TIMESTAMP())", ("@p", validating));

            Run("CRON_EXECUTE");

            Assert.Equal(16, Status(overdue));
            Assert.Equal("16 The status has changed to Temporarily_Suspended automatically.", History(overdue));
            Assert.Equal(4, Status(running));
            Assert.Equal(14, Status(validating));
        }

        // Auto close: past its end, a permit in a closable status (Reviewed, the organisation's setting) is closed (6)
        // and one still requested is abandoned (22); each gets its history row.
        [Fact]
        public void CronClosesAndAbandonsPermitsPastTheirEnd()
        {
            var s = Org(1, 0, "{\"ClosableStatus\":[4]}");
            int live = Permit(s, 4, -2, -1, "08:00:00", "17:00:00");
            int requested = Permit(s, 3, -2, -1, "08:00:00", "17:00:00");

            Run("CRON_EXECUTE");

            Assert.Equal(6, Status(live));
            Assert.Equal("6 The status has changed to Closed automatically.", History(live));
            Assert.Equal(22, Status(requested));
            Assert.Equal("22 The status has changed to Abandoned automatically.", History(requested));
        }

        // Pending-with reminder: a requested permit of an organisation that reminds every 30 minutes is queued for its
        // issuer, and marked as reminded.
        [Fact]
        public void MinuteRunRemindsTheIssuerOfARequestedPermit()
        {
            var s = Org(0, 0, "{\"PtwPendingWithReminderInMinutes\":30}");
            int permit = Permit(s, 3, 0, 1, "08:00:00", "17:00:00", s.UserId);

            string queued = Run("MINUTE_EXECUTE");

            Assert.Contains("REMINDER_PUSH_NOTIFICATION_FOR_PTW_PENDING_WITH", queued);
            Assert.Contains("\\\"PtwId\\\":" + permit + ",", queued);
            Assert.Contains("\\\"PendingWithUserId\\\":" + s.UserId + ",", queued);
            Assert.NotNull(Scalar("SELECT last_pending_notification_sent_on FROM permit_to_work WHERE id = @p", ("@p", permit)) as DateTime?);
        }
    }
}
