/*
 * Checks two APIs that share module ids: the table mapping CRUD and the associated-module history.
 * The history part writes its configuration, target record and link straight into MySQL, then
 * reads them back through the route. The same allowed pair is then asked in reverse, and asked
 * again with another organisation's token, and both must be refused.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ModuleIdTableMappingTests
    {
        // A module's table mapping is added, read and listed (a second one for the same module is refused); a record of
        // another module linked to a source record is listed in the source's associated-module history with its portal
        // link, and a pair the organisation does not allow is refused, as is the history to a user of another organisation.
        [Fact]
        public async Task MappingIsKeptAndAssociatedRecordsAreListed()
        {
            // The session is only needed for its organisation and token; no module name is given.
            var s = OrgSetupSession.Create();
            // Two new modules: the source gets the mapping, and records of the target are linked
            // to a source record.
            int source = ModulesTestData.NewModule("Source"), target = ModulesTestData.NewModule("Target");

            // The mapping ties the source module to the moc_v2 table, with moc_id as its entity id
            // column.
            var added = await TestEnv.CallApi(HttpMethod.Post, "Module-Id-Table-Mapping", new { ModuleId = source, TableName = "moc_v2", EntityIdColumnName = "moc_id" }, s.Token);
            Assert.True((string)added.Body?["Status"] == "Success", "POST mapping: " + TestEnv.Show(added));
            // A second mapping for the same module id is refused, and the message below is checked
            // word for word.
            var again = await TestEnv.CallApi(HttpMethod.Post, "Module-Id-Table-Mapping", new { ModuleId = source, TableName = "moc_v2", EntityIdColumnName = "moc_id" }, s.Token);
            Assert.Equal("A record already exists for the given module id.", (string)again.Body["Message"]);
            var read = await TestEnv.CallApi(HttpMethod.Get, "Module-Id-Table-Mapping/" + source, null, s.Token);
            Assert.Equal("moc_v2", (string)read.Body["Data"]["TableName"]);
            var all = await TestEnv.CallApi(HttpMethod.Get, "Module-Id-Table-Mapping", null, s.Token);
            // The list must hold the new mapping with a positive id and "Active" status.
            Assert.Contains(all.Body["Data"], m => (int)m["ModuleId"] == source && (int)m["Id"] > 0 && (string)m["Status"] == "Active");

            int recordId;
            using (var db = TestEnv.OpenDb())
            {
                // Registers kiken_yochi_training for the target module with uid as its name
                // column; the history below shows that row's uid value, KYT-7, as Uid.
                new MySqlCommand("INSERT INTO module_table_configs (mimeto_module_id, table_name, name_column, module_display_name, status) " +
                                 "VALUES (" + target + ", 'kiken_yochi_training', 'uid', 'Kiken Yochi Training', 1)", db).ExecuteNonQuery();
                // The target record belongs to this organisation; its id is read back in the same
                // command and used in the expected link.
                recordId = Convert.ToInt32(new MySqlCommand("INSERT INTO kiken_yochi_training (organisation_id, uid, status, kiken_yochi_training_state, created_on) " +
                                                            "VALUES (" + s.OrgId + ", 'KYT-7', 1, 'Open', UTC_TIMESTAMP()); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // Allows only source to target for this organisation, with no reverse row, which
                // is why the swapped pair below is refused.
                int config = Convert.ToInt32(new MySqlCommand("INSERT INTO org_module_association_configs (organisation_id, source_module_id, target_module_id, status) " +
                                                              "VALUES (" + s.OrgId + ", " + source + ", " + target + ", 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                // Links source record 77 to the training record through that configuration.
                new MySqlCommand("INSERT INTO module_record_associations (association_config_id, organisation_id, source_module_id, source_record_id, target_module_id, target_record_id, status) " +
                                 "VALUES (" + config + ", " + s.OrgId + ", " + source + ", 77, " + target + ", " + recordId + ", 1)", db).ExecuteNonQuery();
            }
            string route = "Organisations/" + s.OrgId + "/Associated-Module-History";
            var history = await TestEnv.CallApi(HttpMethod.Post, route, new { SourceModuleId = source, SourceRecordId = new[] { 77 }, TargetModuleId = target }, s.Token);
            Assert.True((string)history.Body?["Status"] == "Success", "POST history: " + TestEnv.Show(history));
            // Single throws unless exactly one record comes back.
            var record = history.Body["Data"]["Records"].Single();
            Assert.Equal("KYT-7", (string)record["Uid"]);
            // The link is built from the table's route segment, the record id and the organisation
            // id.
            Assert.Equal("#/kiken-yochi-training/edit/" + recordId + "?dlType=viewRecord&orgId=" + s.OrgId, (string)record["Link"]);

            var refused = await TestEnv.CallApi(HttpMethod.Post, route, new { SourceModuleId = target, SourceRecordId = new[] { 77 }, TargetModuleId = source }, s.Token);
            Assert.Equal("Association not allowed for this module pair in the given organisation.", (string)refused.Body["Message"]);
            // The pair is allowed, but a user from a new organisation gets 403 on this
            // organisation's route.
            var foreign = await TestEnv.CallApi(HttpMethod.Post, route, new { SourceModuleId = source, SourceRecordId = new[] { 77 }, TargetModuleId = target }, OrgSetupSession.Create().Token);
            Assert.Equal(403, foreign.Status);
        }
    }
}
