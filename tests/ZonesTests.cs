/*
 * Runs one zone through create, list, change, read and delete on an organisation session with two
 * sites, and checks that a zone with no name is refused with HTTP 400.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ZonesTests
    {
        // A zone of an organisation with its sites is created, listed, read, changed and deleted by a signed-in user
        // with rights on Zones; a zone without a name is refused.
        [Fact]
        public async Task ZoneIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Zones");
            string org = "Organisations/" + s.OrgId;

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Zone", new { ZoneName = "Quay", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Zone: " + TestEnv.Show(created));
            // The new id sits under Data.Zone.Id and drives every later call.
            int id = (int)created.Body["Data"]["Zone"]["Id"];

            var zones = await TestEnv.CallApi(HttpMethod.Get, org + "/Zones", null, s.Token);
            // The list gives the name as ZoneName, while the single read below uses Name.
            Assert.Contains(zones.Body["Data"]["Zones"], z => (int)z["Id"] == id && (string)z["ZoneName"] == "Quay");

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Zone/" + id, new { ZoneName = "Quay 2", SiteIds = new[] { s.SiteA, s.SiteB } }, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Zone: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Zone/" + id, null, s.Token);
            Assert.Equal("Quay 2", (string)read.Body["Data"]["Zone"]["Name"]);
            // The update replaced the site list with SiteA and SiteB, so two sites come back.
            Assert.Equal(2, read.Body["Data"]["Sites"].Count());

            // This nameless request also sends no SiteIds.
            var noName = await TestEnv.CallApi(HttpMethod.Post, org + "/Zone", new { ZoneName = "" }, s.Token);
            Assert.Equal(400, noName.Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Zone/" + id, null, s.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Zone: " + TestEnv.Show(deleted));
            // A deleted zone must answer with HTTP 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Zone/" + id, null, s.Token)).Status);
        }
    }
}
