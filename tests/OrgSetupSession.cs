using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// A portal user of a new organisation with two sites, whose access-control role grants full rights on the given
    /// modules (read from MariaDB by the access-control stand-in), and a bearer token for that user signed with the
    /// API's JWT_SALT (the site's .env), as the API's sign-in hands one out. Used by the organisation set-up tests
    /// until sign-up and sign-in through the API can be used by them.
    /// </summary>
    public sealed class OrgSetupSession
    {
        public int UserId, OrgId, SiteA, SiteB, RoleId;
        public string Token;

        public static OrgSetupSession Create(params string[] modules)
        {
            var s = new OrgSetupSession();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var db = TestEnv.OpenDb())
            {
                s.UserId = Insert(db, "INSERT INTO users (first_name, last_name, display_name, email, status) VALUES ('Set', 'Up', 'Set Up', 'setup-" + tag + "@example.com', 1)");
                int tz = Insert(db, "INSERT INTO timezones (timezone_code) VALUES ('UTC')");
                s.OrgId = Insert(db, "INSERT INTO organisations (organisation_name, status, timezone_id) VALUES ('Setup " + tag + "', 1, " + tz + ")");
                Insert(db, "INSERT INTO user_organisation (user_id, organisation_id, is_active) VALUES (" + s.UserId + ", " + s.OrgId + ", 1)");
                s.SiteA = Insert(db, "INSERT INTO incident_locations (location_name, organisation_id, status, is_active) VALUES ('North " + tag + "', " + s.OrgId + ", 1, 1)");
                s.SiteB = Insert(db, "INSERT INTO incident_locations (location_name, organisation_id, status, is_active) VALUES ('South " + tag + "', " + s.OrgId + ", 1, 1)");
                s.RoleId = Insert(db, "INSERT INTO mimeto_roles (name, status) VALUES ('Setup " + tag + "', 1)");
                foreach (string module in modules)
                {
                    var find = new MySqlCommand("SELECT id FROM mimeto_modules WHERE name = @name LIMIT 1", db);
                    find.Parameters.AddWithValue("@name", module);
                    object found = find.ExecuteScalar();
                    int moduleId = found != null ? Convert.ToInt32(found) : InsertNamed(db, "INSERT INTO mimeto_modules (name, status) VALUES (@name, 1)", module);
                    Insert(db, "INSERT INTO mimeto_module_privileges (mimeto_module_id, mimeto_role_id, `read`, `create`, `update`) VALUES (" + moduleId + ", " + s.RoleId + ", 2, 2, 2)");
                }
            }
            s.Token = SignToken(s.UserId, new Dictionary<int, List<int>> { { s.OrgId, new List<int> { s.RoleId } } });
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

        static string SignToken(int userId, Dictionary<int, List<int>> orgRoles)
        {
            string salt = File.ReadAllLines(Path.Combine(TestEnv.Root, "out", "site", ".env"))
                .Where(l => l.StartsWith("JWT_SALT=")).Select(l => l.Substring("JWT_SALT=".Length).Trim()).First();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string header = Encode(JsonConvert.SerializeObject(new { alg = "HS256", typ = "JWT" }));
            string payload = Encode(JsonConvert.SerializeObject(new
            {
                jti = Guid.NewGuid().ToString(),
                userId,
                iat = now,
                exp = now + 3600,
                OrgRoles = JsonConvert.SerializeObject(orgRoles),
                IsPortalUser = true,
                IsAppClient = false
            }));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(salt)))
                return header + "." + payload + "." + Encode(hmac.ComputeHash(Encoding.UTF8.GetBytes(header + "." + payload)));
        }

        static string Encode(string text) { return Encode(Encoding.UTF8.GetBytes(text)); }

        static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
