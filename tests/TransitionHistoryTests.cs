/*
 * Seeds a module, a Closed state type and one toolbox talk record directly in MySQL. It then moves
 * the record to that state through the PATCH status route and reads the transition history. The
 * history lookup depends on the module-to-table mapping row, which is why a second query with an
 * unmapped module id is expected to fail.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class TransitionHistoryTests
    {
        // After a record's status changes through the common status route, its transition history reads back the new
        // state and comment; a module with no table mapping gets its error answer.
        [Fact]
        public async Task HistoryOfARecordIsRead()
        {
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("History Module");
            ModulesTestData.RegisterToolboxTalkTables(moduleId);
            int recordId, closedId;
            using (var db = TestEnv.OpenDb())
            {
                // The mapping ties the new module to toolbox_talk_checks, keyed by
                // toolbox_talk_id. The checks row inserted below references the new record through
                // that column.
                new MySqlCommand("INSERT INTO module_id_table_mapping (module_id, table_name, entity_id_column_name) VALUES (" + moduleId + ", 'toolbox_talk_checks', 'toolbox_talk_id')", db).ExecuteNonQuery();
                // LAST_INSERT_ID in the same command returns the id just generated, and
                // ExecuteScalar reads it back as the state type id.
                closedId = Convert.ToInt32(new MySqlCommand("INSERT INTO workflow_state_types (organisation_id, module_id, name, status) VALUES (" + user.OrgId + ", " + moduleId + ", 'Closed', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                recordId = Convert.ToInt32(new MySqlCommand("INSERT INTO toolbox_talk (organisation_id, uid, status, toolbox_talk_state) VALUES (" + user.OrgId + ", 'TT-H', 1, 'Open'); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                new MySqlCommand("INSERT INTO toolbox_talk_checks (toolbox_talk_id, organisation_id, status) VALUES (" + recordId + ", " + user.OrgId + ", 1)", db).ExecuteNonQuery();
            }
            // Unlike the history reads below, this PATCH call passes no token.
            var moved = await TestEnv.CallApi(new HttpMethod("PATCH"), "Organisations/" + user.OrgId + "/Modules/" + moduleId + "/Records/" + recordId + "/Status",
                new { NewStateTypeId = closedId, HistoryComment = "Closed on site" });
            Assert.True((string)moved.Body["Status"] == "Success", "PATCH status: " + TestEnv.Show(moved));

            var history = await TestEnv.CallApi(HttpMethod.Get, "Transition-History?orgId=" + user.OrgId + "&moduleId=" + moduleId + "&entityId=" + recordId, null, user.Token);
            Assert.True(history.Status == 200 && (string)history.Body["Status"] == "Success", "GET Transition-History: " + TestEnv.Show(history));
            // Only the first history entry is checked, since the record has had a single
            // transition.
            var entry = history.Body["Data"]["transitionHistoryData"][0];
            Assert.Equal("Closed", (string)entry["StateName"]);
            Assert.Equal("Closed on site", (string)entry["Comments"]);

            // Adding 100000 gives a module id for which no mapping row was inserted, so the
            // history lookup is expected to answer something other than Success.
            var unmapped = await TestEnv.CallApi(HttpMethod.Get, "Transition-History?orgId=" + user.OrgId + "&moduleId=" + (moduleId + 100000) + "&entityId=" + recordId, null, user.Token);
            Assert.NotEqual("Success", (string)unmapped.Body["Status"]);
        }
    }
}
