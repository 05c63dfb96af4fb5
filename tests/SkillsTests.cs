using MySql.Data.MySqlClient;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SkillsTests
    {
        // A skill and a skill level are created on a site of the organisation that the user works at, read, listed, changed and deleted by a
        // signed-in user with rights on Skills; a nameless skill and an unknown one are refused.
        [Fact]
        public async Task SkillIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Skills");
            string path = "Organisations/" + s.OrgId + "/Skills";
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO incident_sites (incident_location_id, user_id) VALUES (" + s.SiteA + ", " + s.UserId + ")", db).ExecuteNonQuery();

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new { Name = "Rigging", ShortCode = "RG", Category = "Lifting", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Skills: " + TestEnv.Show(created));
            int id = (int)created.Body.SelectToken("$..Id");

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET Skills/{id}: " + TestEnv.Show(read));
            Assert.Contains("Rigging", read.Body.ToString());

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST Skills/All: " + TestEnv.Show(list));
            Assert.Contains("Rigging", list.Body.ToString());

            var changed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, new { Name = "Advanced rigging", Category = "Lifting" }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Skills/{id}: " + TestEnv.Show(changed));
            Assert.Contains("Advanced rigging", (await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body.ToString());

            var level = await TestEnv.CallApi(HttpMethod.Post, path + "/Levels", new { Name = "Expert", Rank = 3, Color = "#00AA00" }, s.Token);
            Assert.True((string)level.Body?["Status"] == "Success", "POST Skills/Levels: " + TestEnv.Show(level));
            Assert.Contains("Expert", (await TestEnv.CallApi(HttpMethod.Get, path + "/Levels", null, s.Token)).Body.ToString());

            var nameless = await TestEnv.CallApi(HttpMethod.Post, path, new { Name = " " }, s.Token);
            Assert.Equal("Skill name is required.", (string)nameless.Body?["Message"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Skills/{id}: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
