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

            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "module_trigger_events");
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = JObject.Parse(File.ReadAllText(f)); return (int?)t["SourceRecordId"] == id && (int?)t["OrgId"] == s.OrgId; } catch (Exception) { return false; } });
            Assert.True(queued, "no record_created event for safety alert " + id + " under " + spool);

            var counts = await TestEnv.CallApi(HttpMethod.Post, path + "/StatusGroupCount", new { }, s.Token);
            Assert.True((string)counts.Body?["Status"] == "Success", "POST Safety-Alerts/StatusGroupCount: " + TestEnv.Show(counts));
        }
    }
}
