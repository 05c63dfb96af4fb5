/*
 * Seeds a module version row and an API route row for a new module directly in MySQL, then reads
 * both back through module routes. The version read also carries an AppVersion query value, and
 * the test checks that this value was written to the user's history.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class VersionsTests
    {
        // A signed-in user reads the data versions of the modules of their organisations, and the app version they
        // report is kept in their history; the API routes of a module are listed.
        [Fact]
        public async Task ModuleVersionsAreListed()
        {
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("Versioned Module");
            using (var db = TestEnv.OpenDb())
            {
                new MySqlCommand("INSERT INTO module_versions (module_id, organisation_id, version, last_updated_on, type) VALUES (" + moduleId + ", " + user.OrgId + ", '0.3', UTC_TIMESTAMP(), 'Data')", db).ExecuteNonQuery();
                new MySqlCommand("INSERT INTO api_routes (api, module_id, type) VALUES ('Organisations/{orgId}/Modules/{moduleId}/Hierarchy', " + moduleId + ", 'GET')", db).ExecuteNonQuery();
            }

            // The middle part is the tick count modulo 1000, so it runs from 0 to 999. A run whose
            // ticks end in 417 reports 7.417.0, which is unlikely to match the value stored by an
            // earlier run.
            string appVersion = "7." + (DateTime.UtcNow.Ticks % 1000) + ".0";
            var versions = await TestEnv.CallApi(HttpMethod.Get, "Modules/Version/All?AppVersion=" + appVersion, null, user.Token);
            Assert.True(versions.Status == 200 && (string)versions.Body["Status"] == "Success", "GET Modules/Version/All: " + TestEnv.Show(versions));
            // Single requires exactly one entry for the user's organisation. The version stored as
            // '0.3' is compared as the decimal 0.3.
            var org = versions.Body["Data"].Single(o => (int)o["OrganisationId"] == user.OrgId);
            Assert.Contains(org["Modules"], m => (int)m["ModuleId"] == moduleId && (decimal)m["Version"] == 0.3m);

            using (var db = TestEnv.OpenDb())
                Assert.Equal(appVersion, (string)new MySqlCommand("SELECT app_version FROM user_history WHERE user_id = " + user.UserId, db).ExecuteScalar());

            var apis = await TestEnv.CallApi(HttpMethod.Get, "Modules/APIs", null, user.Token);
            Assert.True(apis.Status == 200, "GET Modules/APIs: " + TestEnv.Show(apis));
            Assert.Contains(apis.Body["Data"].Single(m => (int)m["ModuleId"] == moduleId)["APIs"], a => (string)a["Type"] == "GET");
        }
    }
}
