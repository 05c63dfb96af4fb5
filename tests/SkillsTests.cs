/*
 * Exercises skills over HTTP: create, read, list, rename, add a level, assign the skill to the
 * user, check the matrix and its export, attempt a delete while it is held, release it, try a
 * blank name and delete. Before any call, the session user is linked to site A and given role_id 2
 * and status 1 directly in MySQL. The skill id and level id carry through the steps. The release
 * must come before the final delete, because the first delete is expected to be refused.
 */
using System.IO;
using MySql.Data.MySqlClient;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SkillsTests
    {
        // A skill and a skill level are created on a site of the organisation by a signed-in admin with rights on Skills who
        // works at that site; the skill is read, listed, changed, held by the user at that level, shown in the matrix and its
        // export file, refused deletion while held, released and deleted; a nameless skill is refused.
        [Fact]
        public async Task SkillIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Skills");
            string path = "Organisations/" + s.OrgId + "/Skills";
            using (var db = TestEnv.OpenDb())
            {
                // Adds an incident_sites row linking the session user to site A.
                new MySqlCommand("INSERT INTO incident_sites (incident_location_id, user_id) VALUES (" + s.SiteA + ", " + s.UserId + ")", db).ExecuteNonQuery();
                new MySqlCommand("UPDATE user_organisation SET role_id = 2, status = 1 WHERE user_id = " + s.UserId + " AND organisation_id = " + s.OrgId, db).ExecuteNonQuery();
            }

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { Name = "Rigging", ShortCode = "RG", Category = "Lifting", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Skills: " + TestEnv.Show(created));
            // $..Id takes the only Id in the answer wherever it is nested; SelectToken throws if
            // there is more than one.
            int id = (int)created.Body.SelectToken("$..Id");

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET Skills/{id}: " + TestEnv.Show(read));
            Assert.Contains("Rigging", read.Body.ToString());

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST Skills/All: " + TestEnv.Show(list));
            Assert.Contains("Rigging", list.Body.ToString());

            // The rename body carries only Name and Category; ShortCode and SiteIds are left out.
            var changed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { Name = "Advanced rigging", Category = "Lifting" }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Skills/{id}: " + TestEnv.Show(changed));
            Assert.Contains("Advanced rigging", (await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body.ToString());

            var level = await TestEnv.CallApi(HttpMethod.Post, path + "/Levels", new { Name = "Expert", Rank = 3, Color = "#00AA00" }, s.Token);
            Assert.True((string)level.Body?["Status"] == "Success", "POST Skills/Levels: " + TestEnv.Show(level));
            Assert.Contains("Expert", (await TestEnv.CallApi(HttpMethod.Get, path + "/Levels", null, s.Token)).Body.ToString());

            int levelId = (int)level.Body.SelectToken("$..Id");
            string userSkills = "Organisations/" + s.OrgId + "/Users/" + s.UserId + "/Skills";
            // The body is an array with one entry per skill held; the level id is read from the
            // level answer, as levelId is.
            var held = await TestEnv.CallApi(HttpMethod.Put, userSkills, new[] { new { SkillId = id, SkillLevelId = (int)level.Body.SelectToken("$..Id"), Notes = "signed off" } }, s.Token);
            Assert.True((string)held.Body?["Status"] == "Success", "PUT Users/{id}/Skills: " + TestEnv.Show(held));
            var matrix = await TestEnv.CallApi(HttpMethod.Post, path + "/Matrix", new { PageNumber = 1, PageSize = 25 }, s.Token);
            // The first user row on the matrix's first page must be the session user.
            Assert.Equal(s.UserId, (int)matrix.Body["Data"]["Users"][0]["UserId"]);
            var exported = await TestEnv.CallApi(HttpMethod.Post, path + "/Matrix/Export", new { }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST Skills/Matrix/Export: " + TestEnv.Show(exported));
            string file = (string)exported.Body.SelectToken("$..FilePath");
            // FilePath is resolved under TestEnv.Root/out/site, as for the other exports.
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "no exported file " + file);

            var inUse = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            // The exact message text is compared, so any change in wording fails here.
            Assert.Equal("This skill is assigned to users and cannot be deleted. Remove it from the users first.", (string)inUse.Body?["Message"]);
            // Sending the skill with a null level releases it, which lets the delete below
            // succeed.
            var released = await TestEnv.CallApi(HttpMethod.Put, userSkills, new[] { new { SkillId = id, SkillLevelId = (int?)null } }, s.Token);
            Assert.True((string)released.Body?["Status"] == "Success", "PUT Users/{id}/Skills (no level): " + TestEnv.Show(released));

            // A name of a single space must get the same required-name message as an empty one.
            var nameless = await TestEnv.CallApi(HttpMethod.Post, path, new { Name = " " }, s.Token);
            Assert.Equal("Skill name is required.", (string)nameless.Body?["Message"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Skills/{id}: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            // Only a non-Success Status is required after the delete.
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
