using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// A customer who signs up (POST Register makes the user, owner of a new organisation) and signs in (POST Login)
    /// through the API; before the sign-in the organisation gets two sites and a time zone, and the user an
    /// access-control role with full rights on the given modules (read from MariaDB by the access-control stand-in),
    /// so the token that Login hands out carries that role.
    /// </summary>
    public sealed class OrgSetupSession
    {
        public int UserId, OrgId, SiteA, SiteB, RoleId;
        public string Token;

        public static OrgSetupSession Create(params string[] modules)
        {
            var s = new OrgSetupSession();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string email = "setup-" + tag + "@example.com";
            const string password = "Setup#2026pass";
            var registered = Task.Run(() => TestEnv.CallApi(HttpMethod.Post, "Register", new
            {
                FirstName = "Set",
                LastName = "Up",
                Email = email,
                Password = password,
                OrganisationName = "Setup " + tag,
            })).GetAwaiter().GetResult();
            Assert.True(registered.Status == 200 && (string)registered.Body["Status"] == "Success", "POST Register: " + TestEnv.Show(registered));
            s.UserId = (int)registered.Body["Data"]["Id"];
            s.OrgId = (int)registered.Body["Data"]["Organisation"]["Id"];
            using (var db = TestEnv.OpenDb())
            {
                int tz = Insert(db, "INSERT INTO timezones (timezone_code) VALUES ('UTC')");
                new MySqlCommand("UPDATE organisations SET timezone_id = " + tz + " WHERE id = " + s.OrgId, db).ExecuteNonQuery();
                s.SiteA = Insert(db, "INSERT INTO incident_locations (location_name, organisation_id, status, is_active) VALUES ('North " + tag + "', " + s.OrgId + ", 1, 1)");
                s.SiteB = Insert(db, "INSERT INTO incident_locations (location_name, organisation_id, status, is_active) VALUES ('South " + tag + "', " + s.OrgId + ", 1, 1)");
                s.RoleId = Insert(db, "INSERT INTO mimeto_roles (name, status) VALUES ('Setup " + tag + "', 1)");
                Insert(db, "INSERT INTO user_mimeto_role (mimeto_role_id, org_id, user_id) VALUES (" + s.RoleId + ", " + s.OrgId + ", " + s.UserId + ")");
                foreach (string module in modules)
                {
                    var find = new MySqlCommand("SELECT id FROM mimeto_modules WHERE name = @name LIMIT 1", db);
                    find.Parameters.AddWithValue("@name", module);
                    object found = find.ExecuteScalar();
                    int moduleId = found != null ? Convert.ToInt32(found) : InsertNamed(db, "INSERT INTO mimeto_modules (name, status) VALUES (@name, 1)", module);
                    Insert(db, "INSERT INTO mimeto_module_privileges (mimeto_module_id, mimeto_role_id, `read`, `create`, `update`) VALUES (" + moduleId + ", " + s.RoleId + ", 2, 2, 2)");
                }
            }
            var signedIn = Task.Run(() => TestEnv.CallApi(HttpMethod.Post, "Login", new { Email = email, Password = password })).GetAwaiter().GetResult();
            s.Token = signedIn.Body?.SelectTokens("$..Token").Select(t => (string)t).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            Assert.True(signedIn.Status == 200 && !string.IsNullOrEmpty(s.Token), "POST Login: " + TestEnv.Show(signedIn));
            return s;
        }

        static int Insert(MySqlConnection db, string sql)
        {
            return Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
        }

        static int InsertNamed(MySqlConnection db, string sql, string name)
        {
            var cmd = new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db);
            cmd.Parameters.AddWithValue("@name", name);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
