/*
 * Drives the access-control role routes end to end against a running API, as a freshly signed-up
 * owner. The organisation id from the sign-up builds every role URL, and each later step uses the
 * id returned by the create call. The steps therefore only work in the order written: create,
 * list, rename, read, list users, delete, then read again.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class TaltetorTests
    {
        /// <summary>
        /// The owner of a new organisation holds its Admin role; a role with a module privilege is created, listed,
        /// read, changed (with a comment), shown without users and deleted, then no longer found; a role without a
        /// name is refused.
        /// </summary>
        [Fact]
        public async Task RoleIsCreatedListedChangedAndDeleted()
        {
            // A six-character slice of a new GUID keeps the organisation name distinct on every
            // run, so repeated runs do not collide on an existing name.
            var owner = await PermitsUser.SignUpAndIn("Roles " + Guid.NewGuid().ToString("N").Substring(0, 6));
            string roles = "Organisation/" + owner.OrgId + "/AccessControl/Roles";

            var listedFirst = await owner.Call(HttpMethod.Get, roles);
            Assert.Contains(listedFirst.Body.SelectTokens("$.Data.Items[*].Name"), n => (string)n == "Admin");

            var modules = await owner.Call(HttpMethod.Get, "AccessControl/Modules/" + owner.OrgId);
            Assert.True((string)modules.Body["Status"] == "Success", "GET AccessControl/Modules: " + TestEnv.Show(modules));
            // Only the first module is granted, with Read set to 2 and Create and Update set to 0.
            // If the module list came back empty, the array is empty and the count check after
            // creation still holds, because it compares against the same length.
            var privileges = modules.Body["Data"].Take(1).Select(m => new { MimetoModuleId = (int)m["Id"], Read = 2, Create = 0, Update = 0 }).ToArray();

            var created = await owner.Call(HttpMethod.Post, roles, new { Name = "Inspector", Description = "Reads", ModulePrivileges = privileges });
            Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST Roles: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            Assert.Equal(privileges.Length, created.Body["Data"]["ModulesPrivileges"].Count());

            // The search term Insp is a prefix of Inspector, so the new role is expected on the
            // first page of ten.
            var listed = await owner.Call(HttpMethod.Get, roles + "?SearchTerm=Insp&PageNumber=1&PageSize=10");
            Assert.Contains(listed.Body.SelectTokens("$.Data.Items[*].Id"), x => (int)x == id);

            var changed = await owner.Call(HttpMethod.Put, roles + "/" + id, new { Name = "Site inspector", Description = "Reads", Comment = "renamed" });
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Roles: " + TestEnv.Show(changed));
            var read = await owner.Call(HttpMethod.Get, roles + "/" + id);
            Assert.Equal("Site inspector", (string)read.Body["Data"]["Name"]);

            var users = await owner.Call(HttpMethod.Get, roles + "/" + id + "/Users");
            Assert.True((string)users.Body["Status"] == "Success" && !users.Body["Data"].Any(), "GET Roles/Users: " + TestEnv.Show(users));

            var deleted = await owner.Call(HttpMethod.Delete, roles + "/" + id);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Roles: " + TestEnv.Show(deleted));
            // After deletion, a read of the same id is expected to answer with HTTP status 404
            // rather than only a failure in the body.
            var gone = await owner.Call(HttpMethod.Get, roles + "/" + id);
            Assert.True(gone.Status == 404, "GET a deleted role: " + TestEnv.Show(gone));

            var nameless = await owner.Call(HttpMethod.Post, roles, new { Description = "no name" });
            Assert.True(nameless.Status == 400, "POST Roles without a name: " + TestEnv.Show(nameless));
        }
    }
}
