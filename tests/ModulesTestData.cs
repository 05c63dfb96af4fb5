using System;
using MySql.Data.MySqlClient;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// Master rows the module-configuration tests stand on that no route of theirs creates: a module of the
    /// access-control catalogue, a record category of a module, and a state-machine module's table registration.
    /// </summary>
    public static class ModulesTestData
    {
        public static int NewModule(string name)
        {
            using (var db = TestEnv.OpenDb())
                return Convert.ToInt32(new MySqlCommand("INSERT INTO mimeto_modules (name, status) VALUES (@Name, 1); SELECT LAST_INSERT_ID();", db)
                { Parameters = { new MySqlParameter("@Name", name + " " + Guid.NewGuid().ToString("N").Substring(0, 6)) } }.ExecuteScalar());
        }

        public static int NewCategory(int orgId, int moduleId, string name)
        {
            using (var db = TestEnv.OpenDb())
                return Convert.ToInt32(new MySqlCommand("INSERT INTO category_configurations (organisation_id, module_id, name, is_published, status) " +
                                                        "VALUES (" + orgId + ", " + moduleId + ", @Name, 1, 1); SELECT LAST_INSERT_ID();", db)
                { Parameters = { new MySqlParameter("@Name", name) } }.ExecuteScalar());
        }

        /// <summary>Registers the module's records as toolbox talks (table toolbox_talk, checks in toolbox_talk_checks).</summary>
        public static void RegisterToolboxTalkTables(int moduleId)
        {
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO module_table_configs (mimeto_module_id, table_name, name_column, module_display_name, checks_table, checks_id_column, status) " +
                                 "VALUES (" + moduleId + ", 'toolbox_talk', 'uid', 'Toolbox Talk', 'toolbox_talk_checks', 'toolbox_talk_id', 1)", db).ExecuteNonQuery();
        }
    }
}
