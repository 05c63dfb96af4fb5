/*
 * Seeds its own organisation, two workflow state types, a toolbox talk record and its checks row,
 * then patches the record's status through the module route without a token. The first PATCH moves
 * the record from Open to Closed and is confirmed both in the response and in the database. The
 * two later calls are refused, and the state read afterwards is still Closed.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ModuleStatusTests
    {
        // A record of a state-machine module (a toolbox talk here, its tables named in module_table_configs) moves to a
        // new state through the common status route (which carries no access check): the record takes the state's name
        // and type, its checks row gets the transition; a request naming no new state, or a stale current state, is
        // refused and changes nothing.
        [Fact]
        public async Task RecordStatusIsUpdatedWithItsHistory()
        {
            // The module id falls between 90000 and 98999 by taking the clock's ticks modulo 9000,
            // so repeated runs are likely to use a module id not seen before.
            int moduleId = 90000 + (int)(DateTime.UtcNow.Ticks % 9000);
            int orgId, recordId, openId, closedId;
            // The tables are registered before any row is written, so the PATCH below can find the
            // record for this module id.
            ModulesTestData.RegisterToolboxTalkTables(moduleId);
            using (var db = TestEnv.OpenDb())
            {
                orgId = Convert.ToInt32(new MySqlCommand("INSERT INTO organisations (organisation_name, status) VALUES ('Module Status Org', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                openId = Convert.ToInt32(new MySqlCommand("INSERT INTO workflow_state_types (organisation_id, module_id, name, status) VALUES (" + orgId + ", " + moduleId + ", 'Open', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                closedId = Convert.ToInt32(new MySqlCommand("INSERT INTO workflow_state_types (organisation_id, module_id, name, status) VALUES (" + orgId + ", " + moduleId + ", 'Closed', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // The record starts in Open, both by state name and by state type id.
                recordId = Convert.ToInt32(new MySqlCommand("INSERT INTO toolbox_talk (organisation_id, uid, status, toolbox_talk_state, toolbox_talk_state_type_id) " +
                                                            "VALUES (" + orgId + ", 'TT-1', 1, 'Open', " + openId + "); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                new MySqlCommand("INSERT INTO toolbox_talk_checks (toolbox_talk_id, organisation_id, status) VALUES (" + recordId + ", " + orgId + ", 1)", db).ExecuteNonQuery();
            }
            string route = "Organisations/" + orgId + "/Modules/" + moduleId + "/Records/" + recordId + "/Status";

            // CallApi is called here without a token.
            var moved = await TestEnv.CallApi(new HttpMethod("PATCH"), route,
                new { CurrentStateTypeId = openId, NewStateTypeId = closedId, HistoryComment = "Talk held" });
            Assert.True(moved.Status == 200 && (string)moved.Body["Status"] == "Success", "PATCH status: " + TestEnv.Show(moved));
            Assert.Equal("Closed", (string)moved.Body["Data"]["NewState"]);

            using (var db = TestEnv.OpenDb())
            {
                Assert.Equal("Closed", (string)new MySqlCommand("SELECT toolbox_talk_state FROM toolbox_talk WHERE id = " + recordId, db).ExecuteScalar());
                string history = (string)new MySqlCommand("SELECT transition_history FROM toolbox_talk_checks WHERE toolbox_talk_id = " + recordId, db).ExecuteScalar();
                Assert.Contains("Talk held", history);
            }

            // A NewStateTypeId of 0 counts as missing.
            var noState = await TestEnv.CallApi(new HttpMethod("PATCH"), route, new { NewStateTypeId = 0 });
            Assert.Equal("NewStateTypeId is required.", (string)noState.Body["Message"]);

            // CurrentStateTypeId still says Open though the record is now Closed, so the call must
            // answer Fail.
            var stale = await TestEnv.CallApi(new HttpMethod("PATCH"), route, new { CurrentStateTypeId = openId, NewStateTypeId = openId });
            Assert.Equal("Fail", (string)stale.Body["Status"]);
            // Reading the state again shows the refused call changed nothing.
            using (var db = TestEnv.OpenDb())
                Assert.Equal("Closed", (string)new MySqlCommand("SELECT toolbox_talk_state FROM toolbox_talk WHERE id = " + recordId, db).ExecuteScalar());
        }
    }
}
