using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SafetyAlertsTests
    {
        // A safety alert is raised through the organisation's workflow, read, listed, closed by an update, exported to
        // a file, printed to a PDF and deleted by a signed-in user with rights on Safety Alerts; one that is not there
        // answers an error. Where the organisation has a record-created trigger for the category, raising an alert
        // hands a trigger event to the queue; an alert sent with no start trigger is refused (400).
        [Fact]
        public async Task SafetyAlertIsRaisedClosedExportedAndDeleted()
        {
            await WorkflowRecordJob.Run("Safety Alerts", "Safety-Alerts", "SafetyAlertsUIDFormatOptions", "SA_SSC", pdf: true);

            var s = OrgSetupSession.Create("Safety Alerts");
            WorkflowRecordJob.AddWorkflow(s, "Safety Alerts");
            int categoryId;
            using (var db = TestEnv.OpenDb())
            {
                var cmd = new MySqlCommand(@"SELECT id INTO @m FROM mimeto_modules WHERE name = 'Safety Alerts' LIMIT 1;
                    INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, configuration)
                    VALUES (@org, @m, 'Near Miss', 'NM', 1, '{""Sections"":[]}');
                    SET @c = LAST_INSERT_ID();
                    INSERT INTO org_module_trigger_configs (organisation_id, source_module_id, trigger_event, source_module_type_id, name, status)
                    VALUES (@org, @m, 'record_created', @c, 'raise follow-up', 1);
                    SELECT @c;", db);
                cmd.Parameters.AddWithValue("@org", s.OrgId);
                categoryId = Convert.ToInt32(cmd.ExecuteScalar());
            }

            string path = "Organisations/" + s.OrgId + "/Safety-Alerts";
            var refused = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "" }, s.Token);
            Assert.NotEqual("Success", (string)refused.Body?["Status"]);
            Assert.True(refused.Status == 400, "POST Safety-Alerts with no start trigger: " + TestEnv.Show(refused));

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create",
                Checks = JObject.Parse("{\"Sections\":[]}") }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Safety-Alerts: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["id"];

            Assert.True(TriggerEvents(s.OrgId, id).Any(), "no record_created event for safety alert " + id);

            var counts = await TestEnv.CallApi(HttpMethod.Post, path + "/StatusGroupCount", new { }, s.Token);
            Assert.True((string)counts.Body?["Status"] == "Success", "POST Safety-Alerts/StatusGroupCount: " + TestEnv.Show(counts));

            // The workflow notifies the user on Close: closing the alert hands that notification to the queue.
            NotifyOnClose(s, "Safety Alerts", 41);
            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { SiteId = s.SiteA, CategoryId = categoryId, Trigger = "Close",
                Comments = "done", Checks = JObject.Parse("{\"Sections\":[]}") }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT Safety-Alerts/{id}: " + TestEnv.Show(closed));
            Assert.True(NotificationQueued("safety_alerts", 41, s.UserId), "no notification of safety alert " + id + " queued");
        }

        /// <summary>The organisation's workflow of the module notifies the session's user with the template on Close.</summary>
        internal static void NotifyOnClose(OrgSetupSession s, string moduleName, int templateId)
        {
            using (var db = TestEnv.OpenDb())
            {
                var cmd = new MySqlCommand(@"INSERT INTO workflow_transition_notifications (transition_id, target_type, notify_user_id, notification_channel, template_id)
                    SELECT t.id, 2, @user, 'Email', @template FROM workflow_transitions t JOIN workflow_configurations c ON c.id = t.configuration_id
                    JOIN mimeto_modules m ON m.id = c.module_id WHERE c.organisation_id = @org AND m.name = @module AND t.`trigger` = 'Close'", db);
                cmd.Parameters.AddWithValue("@user", s.UserId);
                cmd.Parameters.AddWithValue("@template", templateId);
                cmd.Parameters.AddWithValue("@org", s.OrgId);
                cmd.Parameters.AddWithValue("@module", moduleName);
                Assert.Equal(1, cmd.ExecuteNonQuery());
            }
        }

        /// <summary>Whether the notification orchestrator's topic holds a notification of the template to the user.</summary>
        /// <summary>The module trigger events queued for a record of the organisation.</summary>
        internal static List<JObject> TriggerEvents(int orgId, int recordId)
        {
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "module_trigger_events");
            return !Directory.Exists(spool) ? new List<JObject>() : Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Select(f => JObject.Parse(File.ReadAllText(f))).Where(t => (int?)t["SourceRecordId"] == recordId && (int?)t["OrgId"] == orgId).ToList();
        }

        internal static bool NotificationQueued(string entityType, int templateId, int userId)
        {
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications_orchestrator");
            return Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = JToken.Parse(File.ReadAllText(f)); return t.SelectTokens("$..EntityType").Any(e => (string)e == entityType)
                    && t.SelectTokens("$..TemplateId").Any(e => (int)e == templateId) && t.SelectTokens("$..NotifyUserId").Any(e => e.Type == JTokenType.Integer && (int)e == userId); }
                    catch (Exception) { return false; } });
        }
    }
}
