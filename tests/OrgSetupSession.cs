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
    /// A customer who signs up (POST Register makes the user, owner of a new organisation with its default time zone,
    /// holding its Admin access-control role with full rights on every module) and signs in (POST Login) through the
    /// API, then adds two sites (POST IncidentLocations). The given modules, and Sites, are made known to the
    /// access-control service (mimeto_modules, the product's module list, which no route writes) before the sign-up,
    /// so the Admin role (RoleId) holds rights on them.
    /// </summary>
    public sealed class OrgSetupSession
    {
        public int UserId, OrgId, SiteA, SiteB, RoleId;
        public string Token;

        public static OrgSetupSession Create(params string[] modules)
        {
            return SignUp("Setup " + Guid.NewGuid().ToString("N").Substring(0, 8), modules);
        }

        public static OrgSetupSession SignUp(string organisationName, params string[] modules)
        {
            var s = new OrgSetupSession();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string email = "setup-" + tag + "@example.com";
            const string password = "Setup#2026pass";
            using (var db = TestEnv.OpenDb())
            {
                foreach (string module in modules.Concat(new[] { "Sites" }))
                {
                    var find = new MySqlCommand("SELECT id FROM mimeto_modules WHERE name = @name LIMIT 1", db);
                    find.Parameters.AddWithValue("@name", module);
                    if (find.ExecuteScalar() == null)
                        InsertNamed(db, "INSERT INTO mimeto_modules (name, status) VALUES (@name, 1)", module);
                }
            }
            var registered = Task.Run(() => TestEnv.CallApi(HttpMethod.Post, "Register", new
            {
                FirstName = "Set",
                LastName = "Up",
                Email = email,
                Password = password,
                OrganisationName = organisationName,
            })).GetAwaiter().GetResult();
            Assert.True(registered.Status == 200 && (string)registered.Body["Status"] == "Success", "POST Register: " + TestEnv.Show(registered));
            s.UserId = (int)registered.Body["Data"]["Id"];
            s.OrgId = (int)registered.Body["Data"]["Organisation"]["Id"];
            var signedIn = Task.Run(() => TestEnv.CallApi(HttpMethod.Post, "Login", new { Email = email, Password = password })).GetAwaiter().GetResult();
            s.Token = signedIn.Body?.SelectTokens("$..Token").Select(t => (string)t).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            Assert.True(signedIn.Status == 200 && !string.IsNullOrEmpty(s.Token), "POST Login: " + TestEnv.Show(signedIn));
            using (var db = TestEnv.OpenDb())
                s.RoleId = Convert.ToInt32(new MySqlCommand("SELECT mimeto_role_id FROM user_mimeto_role WHERE user_id = " + s.UserId + " AND org_id = " + s.OrgId + " LIMIT 1", db).ExecuteScalar());
            s.SiteA = AddSite(s.OrgId, s.Token, "North " + tag);
            s.SiteB = AddSite(s.OrgId, s.Token, "South " + tag);
            return s;
        }

        /// <summary>A site of the organisation (POST IncidentLocations, active, with the short code given), open to its creator.</summary>
        public static int AddSite(int orgId, string token, string name, string shortCode = null)
        {
            string request = JsonConvert.SerializeObject(new { LocationName = name, SiteShortCode = shortCode, IsActive = 1 });
            Func<HttpContent> form = () => new MultipartFormDataContent { { new StringContent(request), "Request" } };
            var created = Task.Run(() => TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/IncidentLocations", form, token)).GetAwaiter().GetResult();
            Assert.True((string)created.Body?["Status"] == "Success", "POST IncidentLocations: " + TestEnv.Show(created));
            return (int)created.Body["Data"]["Id"];
        }

        /// <summary>
        /// A page flag that no module generator writes, added to the organisation's page flags as the product's staff do:
        /// the operator's first admin (002 ADMIN_SETUP) signs in to the admin portal (POST Dashboard/Login) and saves the
        /// flags with the one added (GET, then PUT Dashboard/Organisations/{orgId}/PageFlags).
        /// </summary>
        public async Task AddPageFlagAsStaff(JObject flag)
        {
            string admin = "root." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            TestEnv.RunProgram("out/reminder/IncidentReporter.RenewalReminder.exe", new[] { "ADMIN_SETUP", admin, "Admin#2026pass" });
            string staff = (string)(await TestEnv.CallApi(HttpMethod.Post, "Dashboard/Login", new { Email = admin, Password = "Admin#2026pass" })).Body.SelectToken("$..Token");
            var flags = JArray.Parse((string)(await TestEnv.CallApi(HttpMethod.Get, "Dashboard/Organisations/" + OrgId + "/PageFlags", null, staff)).Body.SelectToken("$..PageFlags"));
            flags.Add(flag);
            var flagsSet = await TestEnv.CallApi(HttpMethod.Put, "Dashboard/Organisations/" + OrgId + "/PageFlags", new { OrgId, PageFlags = flags.ToString() }, staff);
            Assert.True((string)flagsSet.Body?["Status"] == "Success", "PUT Dashboard/Organisations/{orgId}/PageFlags: " + TestEnv.Show(flagsSet));
        }

        static int InsertNamed(MySqlConnection db, string sql, string name)
        {
            var cmd = new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db);
            cmd.Parameters.AddWithValue("@name", name);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
