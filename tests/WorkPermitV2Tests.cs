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
    public class WorkPermitV2Tests
    {
        // A work permit (V2) goes through its workflow as a signed-in user: created with its start and end read from the
        // form, listed, read, closed by an update, printed to a PDF, its list exported and counted by state, renewed once
        // (not twice) within its lifecycle, deleted and no longer found; an unknown category is refused.
        [Fact]
        public async Task PermitGoesThroughItsWorkflow()
        {
            var s = OrgSetupSession.Create("Work Permit V2");
            int categoryId, moduleId;
            using (var db = TestEnv.OpenDb())
            {
                // The SQL is built by string concatenation; only integer ids from the session are
                // joined in. For the "INSERT ...; SELECT LAST_INSERT_ID();" batches, ExecuteScalar
                // yields the new row's id.
                Func<string, object> scalar = sql => new MySqlCommand(sql, db).ExecuteScalar();
                moduleId = Convert.ToInt32(scalar("SELECT id FROM mimeto_modules WHERE name = 'Work Permit V2' LIMIT 1"));
                categoryId = Convert.ToInt32(scalar("INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, configuration) VALUES ("
                    + s.OrgId + ", " + moduleId + ", 'Hot Work', 'HW', 1, '{}'); SELECT LAST_INSERT_ID();"));
                scalar("UPDATE organisations SET short_code = 'PT' WHERE id = " + s.OrgId);
                scalar("UPDATE user_organisation SET status = 1 WHERE organisation_id = " + s.OrgId);
                // The organisation prints its permits through its report template (JsReport).
                scalar("INSERT INTO org_module_jsreport_templates (organisation_id, module_id, category_id, template_id, template_name, file_extension, status) VALUES ("
                    + s.OrgId + ", " + moduleId + ", " + categoryId + ", 'permit-v2', 'permit-v2', 'pdf', 1)");
                // The delete runs first so exactly one preferences row remains, holding only this
                // format. WorkflowRecordJob.Prepare instead merges its flag into any row already
                // there.
                scalar("DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (" + s.OrgId
                    + ", '[{\"WorkPermitUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"CategoryShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]', '[]')");
            }
            // Adds the Create (start → Open, type 1) and Close (Open → Closed, type 3)
            // transitions. The StartTrigger and Trigger values used below name these.
            WorkflowRecordJob.AddWorkflow(s, "Work Permit V2");
            using (var db = TestEnv.OpenDb())  // the organisation's lifecycle: a permit closed (state type 3) may be renewed within 3 days, twice
                new MySqlCommand("INSERT INTO org_module_lifecycle_configs (organisation_id, module_id, renewal_enabled, renewal_window_days, max_renewals, auto_close_enabled, auto_close_to_state_type_id, status) "
                    + "SELECT " + s.OrgId + ", id, 1, 3, 2, 0, 3, 1 FROM mimeto_modules WHERE name = 'Work Permit V2' LIMIT 1", db).ExecuteNonQuery();
            int siteId = s.SiteA;
            // Every call carries the session token and returns the HTTP status with the parsed
            // JSON body.
            Task<(int Status, JToken Body)> Call(HttpMethod method, string route, object body = null) => TestEnv.CallApi(method, route, body, s.Token);
            string path = "Organisations/" + s.OrgId + "/WorkPermitV2";
            Func<string, JObject> checks = work => JObject.FromObject(new { Sections = new[] { new { SectionId = 1, SectionName = "Permit", Checks = new object[] {
                new { Id = "c1", Check = "Work Description", Type = "text", Value = work },
                new { Id = "c2", Check = "Start Date", Type = "datetime", Value = "2026-03-02 08:00" },
                new { Id = "c3", Check = "End Date", Type = "datetime", Value = "2026-03-02 17:00" } } } } });

            var created = await Call(HttpMethod.Post, path, new { SiteId = siteId, CategoryIds = new[] { categoryId }, StartTrigger = "Create", Checks = checks("Hot work on tank 4") });
            Assert.True((string)created.Body?["Status"] == "Success", "POST WorkPermitV2: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["workPermitId"];
            // An update that leaves the form out keeps the stored one.
            var unchanged = await Call(HttpMethod.Put, path + "/" + id, new { SiteId = siteId, CategoryIds = new[] { categoryId } });
            Assert.True((string)unchanged.Body?["Status"] == "Success", "PUT WorkPermitV2 without checks: " + TestEnv.Show(unchanged));
            // The description sent at creation survives the PUT without Checks.
            Assert.Contains("Hot work on tank 4", (await Call(HttpMethod.Get, path + "/" + id)).Body.ToString());
            var trigger = await Call(HttpMethod.Post, "Organisations/" + s.OrgId + "/Modules/" + moduleId + "/Categories/" + categoryId + "/Trigger-Configs/Sync", new { TriggerEvent = "record_updated",
                Triggers = new[] { new { Name = "Follow-up permit", Status = 1, ActionType = "create_record", TargetModuleId = moduleId, TargetModuleTypeId = categoryId } } });
            Assert.True((string)trigger.Body?["Status"] == "Success", "POST Trigger-Configs/Sync: " + TestEnv.Show(trigger));

            var listed = await Call(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 20 });
            Assert.True((string)listed.Body?["Status"] == "Success", "POST WorkPermitV2/All: " + TestEnv.Show(listed));
            // Recursive descent finds Id at any depth under Data. Only integer tokens equal to the
            // new id match.
            Assert.Contains(listed.Body.SelectTokens("$.Data..Id"), x => x.Type == JTokenType.Integer && (int)x == id);

            var read = await Call(HttpMethod.Get, path + "/" + id);
            Assert.True((string)read.Body?["Status"] == "Success", "GET WorkPermitV2: " + TestEnv.Show(read));
            Assert.StartsWith("PT/HW/", (string)read.Body.SelectToken("$.Data.Uid"));
            // Both values are cast to DateTime; 17:00 − 08:00 gives a TimeSpan of 9 hours.
            Assert.Equal(9, ((DateTime)read.Body.SelectToken("$.Data.EndDate") - (DateTime)read.Body.SelectToken("$.Data.StartDate")).TotalHours);

            // The Close trigger moves the permit from Open to Closed and replaces the form text.
            var closed = await Call(HttpMethod.Put, path + "/" + id, new { SiteId = siteId, CategoryIds = new[] { categoryId }, Trigger = "Close", Comments = "done", Checks = checks("Hot work finished") });
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT WorkPermitV2: " + TestEnv.Show(closed));
            var reread = await Call(HttpMethod.Get, path + "/" + id);
            Assert.Contains("Hot work finished", reread.Body.ToString());
            Assert.Contains("Closed", reread.Body.ToString());
            // The organisation's record-updated trigger for the category gets one event for the update, with the closed state type.
            var updatedEvents = SafetyAlertsTests.TriggerEvents(s.OrgId, id).Where(t => (string)t["TriggerEvent"] == "record_updated").ToList();
            // 3 is the type_id of the Closed state that AddWorkflow inserts. The nullable cast
            // makes a missing field fail the assertion with its message instead of throwing.
            Assert.True(updatedEvents.Count == 1 && (int?)updatedEvents[0]["NewStateTypeId"] == 3, "record_updated events for permit " + id + ": " + string.Join("\n", updatedEvents));

            var printed = await Call(HttpMethod.Get, path + "/" + id + "/Export");
            string file = (string)printed.Body?.SelectToken("$.Data.ExportResponse.FilePath");
            Assert.True((string)printed.Body?["Status"] == "Success" && file != null, "GET WorkPermitV2/{id}/Export: " + TestEnv.Show(printed));
            // Backslashes in the returned path are turned into '/' before it is joined under
            // Root/out/site.
            string written = Path.Combine(TestEnv.Root, "out", "site", file.Replace('\\', '/'));
            Assert.True(File.Exists(written) && File.ReadAllText(written).StartsWith("%PDF"), "no PDF at " + written);
            // This passes only if the closed form's text appears as plain text in the PDF bytes.
            Assert.Contains("Hot work finished", File.ReadAllText(written));

            var listed2 = await Call(HttpMethod.Post, path + "/Export", new { PageNumber = 1, PageLimit = 20 });
            string listFile = (string)listed2.Body?.SelectToken("$..FilePath");
            Assert.True((string)listed2.Body?["Status"] == "Success" && listFile != null, "POST WorkPermitV2/Export: " + TestEnv.Show(listed2));
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", listFile.Replace('\\', '/'))), "no list export " + listFile);
            // This call and the StatusGroupCount call are checked for a Success status only.
            var active = await Call(HttpMethod.Get, "Organisations/" + s.OrgId + "/User/" + s.UserId + "/ActiveWorkPermitV2");
            Assert.True((string)active.Body?["Status"] == "Success", "GET ActiveWorkPermitV2: " + TestEnv.Show(active));
            var counted = await Call(HttpMethod.Post, path + "/StatusGroupCount", new { });
            Assert.True((string)counted.Body?["Status"] == "Success", "POST WorkPermitV2/StatusGroupCount: " + TestEnv.Show(counted));

            // The permit its user closed renewed, as the organisation's lifecycle allows, and the renewal chain holds both.
            var renewed = await Call(HttpMethod.Post, path + "/" + id + "/Renew", new { SiteId = siteId, CategoryIds = new[] { categoryId }, StartTrigger = "Create", Checks = checks("Hot work, second shift") });
            Assert.True((string)renewed.Body?["Status"] == "Success", "POST WorkPermitV2/{id}/Renew: " + TestEnv.Show(renewed));
            // The renewal is a new permit with its own id. The chain is then read from that new
            // id.
            int renewal = (int)renewed.Body["Data"]["NewWorkPermitId"];
            var chain = await Call(HttpMethod.Get, path + "/" + renewal + "/RenewalChain");
            // The ids are sorted so the chain's order does not matter; exactly these two ids must
            // come back.
            Assert.Equal(new[] { id, renewal }, chain.Body?["Data"]?.Select(x => (int)x["Id"]).OrderBy(x => x).ToArray());
            // This is a second renewal of the same original permit, without Checks. Any answer
            // other than Success passes.
            var again = await Call(HttpMethod.Post, path + "/" + id + "/Renew", new { SiteId = siteId, CategoryIds = new[] { categoryId }, StartTrigger = "Create" });
            Assert.NotEqual("Success", (string)again.Body?["Status"]);

            var deleted = await Call(HttpMethod.Delete, path + "/" + id);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE WorkPermitV2: " + TestEnv.Show(deleted));
            // Once deleted, the permit can no longer be read successfully.
            Assert.NotEqual("Success", (string)(await Call(HttpMethod.Get, path + "/" + id)).Body?["Status"]);

            // The category id 999999 is expected not to exist for this organisation, so the create
            // is refused.
            var refused = await Call(HttpMethod.Post, path, new { SiteId = siteId, CategoryIds = new[] { 999999 }, StartTrigger = "Create" });
            Assert.NotEqual("Success", (string)refused.Body?["Status"]);
        }
    }
}
