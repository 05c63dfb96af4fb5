using System;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// What the workflow record tests (the V2 modules) need beyond an OrgSetupSession for the module (its user,
    /// organisation, site and token): short codes and UID format options, a category of the module and the
    /// category's workflow (start trigger "Submit" to Open, "Close" from Open to Closed), which the State Router
    /// stand-in follows.
    /// </summary>
    public sealed class WorkflowRecordSetup
    {
        public int OrgId, UserId, SiteId, ModuleId, CategoryId;
        public string Token;

        public static WorkflowRecordSetup Create(string moduleName)
        {
            var session = OrgSetupSession.Create(moduleName);
            var s = new WorkflowRecordSetup { OrgId = session.OrgId, UserId = session.UserId, SiteId = session.SiteA, Token = session.Token };
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            using (var db = TestEnv.OpenDb())
            {
                Func<string, object> run = sql => new MySqlCommand(sql, db).ExecuteScalar();
                s.ModuleId = Convert.ToInt32(run("SELECT id FROM mimeto_modules WHERE name = '" + moduleName + "' LIMIT 1"));
                run("UPDATE organisations SET short_code = 'O" + tag + "' WHERE id = " + s.OrgId);
                run("UPDATE incident_locations SET short_code = 'NY' WHERE id = " + s.SiteId);
                string uidOptions = "{\"Attributes\":[\"OrganisationShortCode\",\"SiteShortCode\",\"{0}\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}";
                string pageFlags = JsonConvert.SerializeObject(new[]
                {
                    new { HiraUIDFormatOptions = JsonConvert.DeserializeObject(uidOptions.Replace("{0}", "HiraTypeShortCode")),
                          AuditUIDFormatOptions = JsonConvert.DeserializeObject(uidOptions.Replace("{0}", "AuditTypeShortCode")),
                          InspectionUIDFormatOptions = JsonConvert.DeserializeObject(uidOptions.Replace("{0}", "InspectionTypeShortCode")) }
                });
                var prefs = new MySqlCommand("INSERT INTO organisation_preferences (org_id, preferences, page_flags) VALUES (@org, '{}', @flags)", db);
                prefs.Parameters.AddWithValue("@org", s.OrgId);
                prefs.Parameters.AddWithValue("@flags", pageFlags);
                prefs.ExecuteNonQuery();
                s.CategoryId = Convert.ToInt32(run("INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, is_published) VALUES (" + s.OrgId + ", " + s.ModuleId + ", 'Daily " + tag + "', 'C" + tag + "', 1, 1); SELECT LAST_INSERT_ID();"));
                int workflow = Convert.ToInt32(run("INSERT INTO workflow_configurations (module_id, organisation_id, status) VALUES (" + s.ModuleId + ", " + s.OrgId + ", 1); SELECT LAST_INSERT_ID();"));
                run("INSERT INTO workflow_configuration_discriminators (configuration_id, dimension_key, dimension_value, status) VALUES (" + workflow + ", 'CategoryTypeId', " + s.CategoryId + ", 1)");
                int open = Convert.ToInt32(run("INSERT INTO workflow_states (configuration_id, state_name, status, type_id) VALUES (" + workflow + ", 'Open', 1, 1); SELECT LAST_INSERT_ID();"));
                int closed = Convert.ToInt32(run("INSERT INTO workflow_states (configuration_id, state_name, status, type_id) VALUES (" + workflow + ", 'Closed', 1, 2); SELECT LAST_INSERT_ID();"));
                run("INSERT INTO workflow_transitions (configuration_id, from_state_id, to_state_id, `trigger`, status) VALUES (" + workflow + ", NULL, " + open + ", 'Submit', 1), (" + workflow + ", " + open + ", " + closed + ", 'Close', 1)");
            }
            return s;
        }

        /// <summary>Checks of one section, as the portal sends them.</summary>
        public static object Checks(string value)
        {
            return new { Sections = new[] { new { SectionId = 1, Checks = new[] { new { Id = "c1", Name = "Hazard", Type = "text", Value = value } } } } };
        }
    }
}
