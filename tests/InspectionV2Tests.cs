/*
 * Tests the Inspection V2 module through its HTTP routes. The shared workflow record job runs
 * first and asks for the record's PDF. A separate session then has a workflow added and a category
 * row inserted straight into the database. A published inspection carries one text check, and its
 * scheduled occurrence is posted without a token. The occurrence's id is then used to read the
 * copy and confirm that the check value came across.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class InspectionV2Tests
    {
        // The module's job (WorkflowRecordJob), with the record's PDF; then a scheduled occurrence of an inspection,
        // asked for without signing in (as the timer engine does), is a new record with the inspection's checks.
        [Fact]
        public async Task InspectionV2Job()
        {
            await WorkflowRecordJob.Run("Inspection V2", "InspectionV2", "InspectionUIDFormatOptions", "I_SSC", pdf: true);

            var s = OrgSetupSession.Create("Inspection V2");
            // The workflow is added before the first POST, which passes StartTrigger = "Create".
            WorkflowRecordJob.AddWorkflow(s, "Inspection V2");
            int categoryId;
            // INSERT ... SELECT finds the module by name, and LIMIT 1 keeps it to one row.
            // LAST_INSERT_ID() then returns the new category's id as the scalar. If no module row
            // matches, nothing is inserted and categoryId is not a new row's id.
            using (var db = TestEnv.OpenDb())
                categoryId = Convert.ToInt32(new MySqlCommand("INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status) SELECT " + s.OrgId
                    + ", id, 'Scaffold', 'SC', 1 FROM mimeto_modules WHERE name = 'Inspection V2' LIMIT 1; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            string path = "Organisations/" + s.OrgId + "/InspectionV2";
            var checks = new { Sections = new[] { new { SectionId = 1, Checks = new[] { new { Id = "c1", Type = "text", Value = "Scaffold tag" } } } } };

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = checks }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));
            // No token is passed here. The route is built from Data.InspectionId of the first
            // POST, and the answer's own Data.InspectionId names the new record.
            var occurrence = await TestEnv.CallApi(HttpMethod.Post, path + "/" + (int)created.Body["Data"]["InspectionId"] + "/ScheduledOccurrences", new { StartTrigger = "Create" });
            Assert.True((string)occurrence.Body?["Status"] == "Success", "occurrence: " + TestEnv.Show(occurrence));
            // The copy is read with the token. The path Sections[0].Checks[0].Value must hold the
            // source check's value.
            var copy = await TestEnv.CallApi(HttpMethod.Get, path + "/" + (int)occurrence.Body["Data"]["InspectionId"], null, s.Token);
            Assert.Equal("Scaffold tag", (string)copy.Body["Data"]["Checks"]["Sections"][0]["Checks"][0]["Value"]);
        }
    }
}
