using System;
using System.Collections.Generic;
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
    /// <summary>
    /// The job of a workflow (V2) record module, over HTTP as a signed-in user with rights on the module: in the
    /// user's organisation a category of the module, the module's record number format (page flags) and its workflow
    /// (Create: start → Open, Close: Open → Closed; the State Router stand-in reads it) are set up; then a record is
    /// created, read, listed, moved to Closed by an update, exported to a real file where the module has a list export (and, where the module has one,
    /// printed to a PDF) and deleted, and a record that is not there answers an error.
    /// </summary>
    public static class WorkflowRecordJob
    {
        public static async Task Run(string moduleName, string route, string uidFlag, string moduleCode, bool pdf = false, bool export = true, string reportTemplate = null, bool pdfTransitions = false, string entityType = null)
        {
            var s = OrgSetupSession.Create(moduleName);
            int categoryId = Prepare(s, moduleName, uidFlag, moduleCode, reportTemplate);
            string path = "Organisations/" + s.OrgId + "/" + route;
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Description\",\"Type\":\"text\",\"Value\":\"Loose guard rail\"}]}]}");

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST " + route + ": " + TestEnv.Show(created));
            int id = created.Body["Data"].SelectTokens("$..*").Where(t => t.Type == JTokenType.Integer).Select(t => (int)t).First();

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET " + route + ": " + TestEnv.Show(read));
            Assert.Contains("Loose guard rail", read.Body.ToString());
            Assert.Contains("Open", read.Body.ToString());

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST " + route + "/All: " + TestEnv.Show(list));
            Assert.Contains(list.Body["Data"].SelectTokens("$..Id"), t => t.Type == JTokenType.Integer && (int)t == id);

            if (entityType != null)  // the workflow notifies the user on Close, as a notification of the module's entity type
                SafetyAlertsTests.NotifyOnClose(s, moduleName, 43);
            var closed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id,
                new { SiteId = s.SiteA, CategoryId = categoryId, Trigger = "Close", Comments = "fixed", Checks = checks }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT " + route + ": " + TestEnv.Show(closed));
            Assert.True(entityType == null || SafetyAlertsTests.NotificationQueued(entityType, 43, s.UserId), "no " + entityType + " notification of record " + id + " queued");
            Assert.Contains("Closed", (await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body.ToString());

            if (export)
            {
                var exported = await TestEnv.CallApi(HttpMethod.Post, path + "/Export", new { }, s.Token);
                Assert.True((string)exported.Body?["Status"] == "Success", "POST " + route + "/Export: " + TestEnv.Show(exported));
                string file = (string)exported.Body.SelectToken("$..FilePath");
                Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "no exported file " + file);
            }

            if (pdf)
            {
                var printed = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id + "/Export", null, s.Token);
                Assert.True((string)printed.Body?["Status"] == "Success", "GET " + route + "/{id}/Export: " + TestEnv.Show(printed));
                string pdfFile = Path.Combine(TestEnv.Root, "out", "site", (string)printed.Body.SelectToken("$..FilePath"));
                Assert.True(File.Exists(pdfFile) && File.ReadAllText(pdfFile).StartsWith("%PDF"), "no PDF at " + pdfFile);
                if (pdfTransitions)  // the record's transitions listed (its create, then its close)
                    Assert.Contains(" - Create ", File.ReadAllText(pdfFile));
            }

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE " + route + ": " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }

        /// <summary>The text of the PDF printed (GET {route}/{id}/Export) for a new record of the module holding these checks.</summary>
        public static async Task<string> PrintedRecord(string moduleName, string route, string uidFlag, string moduleCode, string checks)
        {
            var s = OrgSetupSession.Create(moduleName);
            int categoryId = Prepare(s, moduleName, uidFlag, moduleCode, null);
            string path = "Organisations/" + s.OrgId + "/" + route;
            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = JObject.Parse(checks) }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST " + route + ": " + TestEnv.Show(created));
            int id = created.Body["Data"].SelectTokens("$..*").Where(t => t.Type == JTokenType.Integer).Select(t => (int)t).First();
            var printed = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id + "/Export", null, s.Token);
            Assert.True((string)printed.Body?["Status"] == "Success", "GET " + route + "/{id}/Export: " + TestEnv.Show(printed));
            return File.ReadAllText(Path.Combine(TestEnv.Root, "out", "site", (string)printed.Body.SelectToken("$..FilePath")));
        }

        /// <summary>The module's category and workflow in the user's organisation, and its record number format (none
        /// when uidFlag is null).</summary>
        public static int Prepare(OrgSetupSession s, string moduleName, string uidFlag, string moduleCode, string reportTemplate)
        {
            using (var db = TestEnv.OpenDb())
            {
                int moduleId = Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = @p0 LIMIT 1", moduleName));
                int categoryId = Convert.ToInt32(Scalar(db, "INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, configuration) VALUES (@p0, @p1, 'General', 'GN', 1, '{\"Sections\":[]}'); SELECT LAST_INSERT_ID();", s.OrgId, moduleId));
                AddWorkflow(db, s.OrgId, moduleId);
                // Where the module prints its records only through the organisation's report template (JsReport), the category has one.
                if (reportTemplate != null)
                    Scalar(db, "INSERT INTO org_module_jsreport_templates (organisation_id, module_id, category_id, template_id, template_name, file_extension, status) VALUES (@p0, @p1, @p2, @p3, @p3, 'pdf', 1)", s.OrgId, moduleId, categoryId, reportTemplate);

                if (uidFlag == null)
                    return categoryId;
                var flags = new JArray(new JObject { [uidFlag] = new JObject { ["Attributes"] = new JArray("SiteShortCode", moduleCode, "FiveDigitSerialNumber"), ["Separator"] = "/" } });
                object existing = Scalar(db, "SELECT page_flags FROM organisation_preferences WHERE org_id = @p0 LIMIT 1", s.OrgId);
                if (existing == null)
                    Scalar(db, "INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@p0, @p1)", s.OrgId, flags.ToString(Formatting.None));
                else
                    Scalar(db, "UPDATE organisation_preferences SET page_flags = @p1 WHERE org_id = @p0", s.OrgId,
                        new JArray(JArray.Parse(existing as string ?? "[]").Concat(flags)).ToString(Formatting.None));
                return categoryId;
            }
        }

        /// <summary>The organisation's workflow for the module: Create (start → Open) and Close (Open → Closed).</summary>
        public static void AddWorkflow(OrgSetupSession s, string moduleName)
        {
            using (var db = TestEnv.OpenDb())
                AddWorkflow(db, s.OrgId, Convert.ToInt32(Scalar(db, "SELECT id FROM mimeto_modules WHERE name = @p0 LIMIT 1", moduleName)));
        }

        static void AddWorkflow(MySqlConnection db, int orgId, int moduleId)
        {
            int workflow = Convert.ToInt32(Scalar(db, "INSERT INTO workflow_configurations (organisation_id, module_id, status) VALUES (@p0, @p1, 1); SELECT LAST_INSERT_ID();", orgId, moduleId));
            int open = Convert.ToInt32(Scalar(db, "INSERT INTO workflow_states (configuration_id, state_name, type_id, status) VALUES (@p0, 'Open', 1, 1); SELECT LAST_INSERT_ID();", workflow));
            int done = Convert.ToInt32(Scalar(db, "INSERT INTO workflow_states (configuration_id, state_name, type_id, status) VALUES (@p0, 'Closed', 3, 1); SELECT LAST_INSERT_ID();", workflow));
            Scalar(db, "INSERT INTO workflow_transitions (configuration_id, `trigger`, from_state_id, to_state_id, status) VALUES (@p0, 'Create', NULL, @p1, 1), (@p0, 'Close', @p1, @p2, 1)", workflow, open, done);
        }

        static object Scalar(MySqlConnection db, string sql, params object[] values)
        {
            var cmd = new MySqlCommand(sql, db);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            object result = cmd.ExecuteScalar();
            return result is DBNull ? null : result;
        }
    }
}
