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
        // BCrypt hash of "Admin#2026pass" (as the API stores passwords): the admin portal's first user is the operators',
        // put in place as AdminRepo's seed does (the Admin role with every admin module, and its user).
        const string PasswordHash = "$2a$11$dkBdEHK60vhrPdF4VLCmc.4jsJun4Z01bvm5LHIrzJds/Y1wBqa4K";

        /// <summary>
        /// The first admin signs in to the admin portal; an admin role and a dashboard user holding it are created,
        /// listed, read, changed and deleted, then no longer found; a user without an e-mail is refused.
        /// </summary>
        [Fact]
        public async Task AdminUserIsCreatedListedChangedAndDeleted()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string email = "root." + tag + "@example.test";
            using (var db = TestEnv.OpenDb())
            {
                Func<string, object> scalar = sql => new MySqlCommand(sql, db).ExecuteScalar();
                foreach (var module in new[] { "Users", "Roles" })
                    scalar("INSERT INTO admin_modules (module_name, status) SELECT '" + module + "', 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM admin_modules WHERE module_name = '" + module + "')");
                int roleId = Convert.ToInt32(scalar("INSERT INTO admin_roles (role_name, status) VALUES ('Admin " + tag + "', 1); SELECT LAST_INSERT_ID();"));
                scalar("INSERT INTO admin_role_privileges (role_id, module_id, can_read, can_create, can_update, can_delete, status) SELECT " + roleId + ", id, 1, 1, 1, 1, 1 FROM admin_modules");
                var insert = new MySqlCommand("INSERT INTO dashboard_users (email, password, name) VALUES (@e, @p, 'Root'); SELECT LAST_INSERT_ID();", db);
                insert.Parameters.AddWithValue("@e", email);
                insert.Parameters.AddWithValue("@p", PasswordHash);
                int userId = Convert.ToInt32(insert.ExecuteScalar());
                scalar("INSERT INTO admin_user_roles (user_id, role_id, status) VALUES (" + userId + ", " + roleId + ", 1)");
            }

            var login = await TestEnv.CallApi(HttpMethod.Post, "Dashboard/Login", new { Email = email, Password = "Admin#2026pass" });
            Assert.True(login.Status == 200 && (string)login.Body["Status"] == "Success", "POST Dashboard/Login: " + TestEnv.Show(login));
            string token = (string)login.Body["Data"]["DashboardLogin"]["Token"];

            var role = await TestEnv.CallApi(HttpMethod.Post, "Admin/Roles", new { Name = "Support " + tag, Description = "Help desk",
                Privileges = new[] { new { ModuleId = 1, CanRead = true } } }, token);
            Assert.True((string)role.Body["Status"] == "Success", "POST Admin/Roles: " + TestEnv.Show(role));
            int newRoleId = (int)role.Body["Data"]["RoleId"];

            var created = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users", new { Name = "Sam Ops", Email = "sam." + tag + "@example.test", RoleIds = new[] { newRoleId } }, token);
            Assert.True((string)created.Body["Status"] == "Success", "POST Admin/Users: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["UserId"];

            var listed = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users/All", new { PageNumber = 1, PageSize = 100 }, token);
            Assert.Contains(listed.Body.SelectTokens("$.Data.Items[*].UserId"), x => (int)x == id);

            var changed = await TestEnv.CallApi(HttpMethod.Put, "Admin/Users/" + id, new { Name = "Sam Operator", Email = "sam." + tag + "@example.test", RoleIds = new[] { newRoleId } }, token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Admin/Users: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, "Admin/Users/" + id, null, token);
            Assert.True((string)read.Body["Data"]["Name"] == "Sam Operator" && read.Body["Data"]["RoleIds"].Any(r => (int)r == newRoleId), "GET Admin/Users: " + TestEnv.Show(read));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "Admin/Users/" + id, null, token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Admin/Users: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, "Admin/Users/" + id, null, token);
            Assert.NotEqual("Success", (string)gone.Body["Status"]);

            var noEmail = await TestEnv.CallApi(HttpMethod.Post, "Admin/Users", new { Name = "Nobody" }, token);
            Assert.Equal("Fail", (string)noEmail.Body["Status"]);
        }
    }
}
