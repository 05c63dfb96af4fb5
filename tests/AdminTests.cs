/*
 * Drives the admin portal end to end against the running API and its MySQL database. A first admin
 * is created by running the reminder executable with ADMIN_SETUP, and that admin's token is then
 * used for every role and user call. Each step reads ids from the previous answer, so the calls
 * must run in the order written. A direct database write gives the new user a password, so his own
 * token can test what the role grants.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// The first admin, set up by the operator's ADMIN_SETUP run (002), signs in to the admin portal; an admin role
        /// and a dashboard user holding it are created, listed, read, changed and deleted, then no longer found; a user
        /// without an e-mail is refused.
        /// </summary>
        [Fact]
        public async Task AdminUserIsCreatedListedChangedAndDeleted()
        {
            // Eight hex characters of a new GUID, e.g. "3f9c0a1b", make the root e-mail, Sam's
            // e-mail and the role name unique, so reruns against the same database do not collide.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string email = "root." + tag + "@example.test";
            var setup = TestEnv.RunProgram("out/reminder/IncidentReporter.RenewalReminder.exe", new[] { "ADMIN_SETUP", email, "Admin#2026pass" });
            // The program's console output is the only sign that the admin exists, and it is shown
            // in the failure message.
            Assert.True(setup.Output.Contains("set up with the Admin role"), "002 ADMIN_SETUP: " + setup.Output);

            var login = await TestEnv.CallApi(HttpMethod.Post, "Dashboard/Login", new { Email = email, Password = "Admin#2026pass" });
            Assert.True(login.Status == 200 && (string)login.Body["Status"] == "Success", "POST Dashboard/Login: " + TestEnv.Show(login));
            // This token authorises every later admin call; Sam gets his own token further down.
            string token = (string)login.Body["Data"]["DashboardLogin"]["Token"];

            var role = await TestEnv.CallApi(HttpMethod.Post, "Admin/Roles", new { Name = "Support " + tag, Description = "Help desk",
                Privileges = new[] { new { ModuleId = 1, CanRead = true } } }, token);
            Assert.True((string)role.Body["Status"] == "Success", "POST Admin/Roles: " + TestEnv.Show(role));
            // The new role's id links the user to the role here, and deleting it later takes Sam's
            // access away.
            int newRoleId = (int)role.Body["Data"]["RoleId"];

            var created = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users", new { Name = "Sam Ops", Email = "sam." + tag + "@example.test", RoleIds = new[] { newRoleId } }, token);
            Assert.True((string)created.Body["Status"] == "Success", "POST Admin/Users: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["UserId"];

            var listed = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users/All", new { PageNumber = 1, PageSize = 100 }, token);
            Assert.Contains(listed.Body.SelectTokens("$.Data.Items[*].UserId"), x => (int)x == id);

            var changed = await TestEnv.CallApi(HttpMethod.Put, "Admin/Users/" + id, new { Name = "Sam Operator", Email = "sam." + tag + "@example.test", RoleIds = new[] { newRoleId } }, token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Admin/Users: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, "Admin/Users/" + id, null, token);
            // Both the new Name and the kept role must come back, which proves the PUT changed the
            // name without dropping RoleIds.
            Assert.True((string)read.Body["Data"]["Name"] == "Sam Operator" && read.Body["Data"]["RoleIds"].Any(r => (int)r == newRoleId), "GET Admin/Users: " + TestEnv.Show(read));

            // Sam (given the root's password, no route sets one) reads the users through the role, and no longer once the role is deleted.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE dashboard_users SET password = (SELECT p FROM (SELECT password AS p FROM dashboard_users WHERE email = @root) r) WHERE user_id = @id", db)
                    { Parameters = { new MySqlParameter("@root", email), new MySqlParameter("@id", id) } }.ExecuteNonQuery();
            // The copied password hash lets Sam sign in with the same password as the root admin.
            var samLogin = await TestEnv.CallApi(HttpMethod.Post, "Dashboard/Login", new { Email = "sam." + tag + "@example.test", Password = "Admin#2026pass" });
            string samToken = (string)samLogin.Body["Data"]["DashboardLogin"]["Token"];
            var samList = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users/All", new { PageNumber = 1, PageSize = 100 }, samToken);
            // Sam holds only the new role, so this call succeeding shows that the role's privilege
            // grants the route.
            Assert.True(samList.Status == 200 && (string)samList.Body["Status"] == "Success", "Admin/Users/All as Sam: " + TestEnv.Show(samList));
            var roleGone = await TestEnv.CallApi(HttpMethod.Delete, "Admin/Roles/" + newRoleId, null, token);
            Assert.True((string)roleGone.Body["Status"] == "Success", "DELETE Admin/Roles: " + TestEnv.Show(roleGone));
            // After the role is deleted, Sam's unchanged token is refused with 403, so his access
            // is checked on each call and not only when the token is issued.
            Assert.Equal(403, (await TestEnv.CallApi(HttpMethod.Post, "Admin/Users/All", new { PageNumber = 1, PageSize = 100 }, samToken)).Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "Admin/Users/" + id, null, token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Admin/Users: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, "Admin/Users/" + id, null, token);
            // Reading a deleted user must not answer Success; the exact failure answer is left
            // open.
            Assert.NotEqual("Success", (string)gone.Body["Status"]);

            var noEmail = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users", new { Name = "Nobody" }, token);
            // A create without Email gets the Fail status instead of a new user.
            Assert.Equal("Fail", (string)noEmail.Body["Status"]);
        }
    }
}
