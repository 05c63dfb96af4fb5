using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// What the workflow record tests (the V2 modules) need in the database: an organisation (time zone, UID
    /// format options) with a member user and a site, the module, a category of it and the category's workflow
    /// (start trigger "Submit" to Open, "Close" from Open to Closed), which the State Router stand-in follows.
    /// The user's token is signed with the API's JWT_SALT, as the API signs the tokens it issues (no sign-in
    /// route is on main yet).
    /// </summary>
    public sealed class WorkflowRecordSetup
    {
        public int OrgId, UserId, SiteId, ModuleId, CategoryId;
        public string Token;

        public static WorkflowRecordSetup Create(string moduleName)
        {
            var s = new WorkflowRecordSetup();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            using (var db = TestEnv.OpenDb())
            {
                Func<string, object> run = sql => new MySqlCommand(sql, db).ExecuteScalar();
                s.ModuleId = Convert.ToInt32(run("SELECT id FROM mimeto_modules WHERE name = '" + moduleName + "' LIMIT 1") ?? 0);
                if (s.ModuleId == 0)
                    s.ModuleId = Convert.ToInt32(run("INSERT INTO mimeto_modules (name, status) VALUES ('" + moduleName + "', 1); SELECT LAST_INSERT_ID();"));
                int timezone = Convert.ToInt32(run("INSERT INTO timezones (timezone_code, timezone_region) VALUES ('UTC', 'UTC'); SELECT LAST_INSERT_ID();"));
                s.OrgId = Convert.ToInt32(run("INSERT INTO organisations (organisation_name, sub_domain, short_code, timezone_id, status) VALUES ('Org " + tag + "', 'org-" + tag.ToLowerInvariant() + "', 'O" + tag + "', " + timezone + ", 1); SELECT LAST_INSERT_ID();"));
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
                s.UserId = Convert.ToInt32(run("INSERT INTO users (display_name, email, status) VALUES ('Ivy " + tag + "', 'ivy." + tag.ToLowerInvariant() + "@example.test', 1); SELECT LAST_INSERT_ID();"));
                run("INSERT INTO user_organisation (user_id, organisation_id, is_active) VALUES (" + s.UserId + ", " + s.OrgId + ", 1)");
                s.SiteId = Convert.ToInt32(run("INSERT INTO incident_locations (organisation_id, location_name, short_code, status, is_active) VALUES (" + s.OrgId + ", 'North Yard', 'NY', 1, 1); SELECT LAST_INSERT_ID();"));
                s.CategoryId = Convert.ToInt32(run("INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, is_published) VALUES (" + s.OrgId + ", " + s.ModuleId + ", 'Daily " + tag + "', 'C" + tag + "', 1, 1); SELECT LAST_INSERT_ID();"));
                int workflow = Convert.ToInt32(run("INSERT INTO workflow_configurations (module_id, organisation_id, status) VALUES (" + s.ModuleId + ", " + s.OrgId + ", 1); SELECT LAST_INSERT_ID();"));
                run("INSERT INTO workflow_configuration_discriminators (configuration_id, dimension_key, dimension_value, status) VALUES (" + workflow + ", 'CategoryTypeId', " + s.CategoryId + ", 1)");
                int open = Convert.ToInt32(run("INSERT INTO workflow_states (configuration_id, state_name, status, type_id) VALUES (" + workflow + ", 'Open', 1, 1); SELECT LAST_INSERT_ID();"));
                int closed = Convert.ToInt32(run("INSERT INTO workflow_states (configuration_id, state_name, status, type_id) VALUES (" + workflow + ", 'Closed', 1, 2); SELECT LAST_INSERT_ID();"));
                run("INSERT INTO workflow_transitions (configuration_id, from_state_id, to_state_id, `trigger`, status) VALUES (" + workflow + ", NULL, " + open + ", 'Submit', 1), (" + workflow + ", " + open + ", " + closed + ", 'Close', 1)");
            }
            s.Token = MakeToken(s.UserId);
            return s;
        }

        /// <summary>Checks of one section, as the portal sends them.</summary>
        public static object Checks(string value)
        {
            return new { Sections = new[] { new { SectionId = 1, Checks = new[] { new { Id = "c1", Name = "Hazard", Type = "text", Value = value } } } } };
        }

        static string MakeToken(int userId)
        {
            string salt = File.ReadAllLines(Path.Combine(TestEnv.Root, "003_IncidentReporterAPI", "site", ".env"))
                .First(l => l.StartsWith("JWT_SALT=")).Substring("JWT_SALT=".Length).Trim();
            Func<string, string> b64 = text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string unsigned = b64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + b64(JsonConvert.SerializeObject(new
            {
                userId,
                IsPortalUser = false,
                jti = Guid.NewGuid().ToString(),
                iat = now,
                exp = now + 3600
            }));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(salt)))
                return unsigned + "." + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(unsigned))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
