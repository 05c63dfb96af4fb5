/*
 * Tests camera assets on the LorviRio routes for one organisation member. A site and a division
 * are inserted with SQL, and their ids go in the asset's location and division lists. The asset is
 * added and then found in the requests recorded by TestEnv.StandInRequests. It is listed, changed,
 * read back, deleted, and read once more. A random uid ties the recorded request and the listing
 * to this run.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LorviRioTests
    {
        // A camera asset is registered with the LorviRio service (the stand-in) and the site, listed, read, changed and
        // deleted; a deleted asset gets an error answer, all by a member of the organisation (the routes check the token and membership).
        [Fact]
        public async Task CameraAssetIsRegisteredListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create();
            int orgId = s.OrgId, siteId, divisionId;
            using (var db = TestEnv.OpenDb())
            {
                // Each insert returns its new row's id through LAST_INSERT_ID() as the scalar.
                siteId = Convert.ToInt32(new MySqlCommand("INSERT INTO incident_locations (organisation_id, location_name, status, is_active) VALUES (" + orgId + ", 'Gate', 1, 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                divisionId = Convert.ToInt32(new MySqlCommand("INSERT INTO organisation_divisions (organisation_id, division_name, status) VALUES (" + orgId + ", 'Operations', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            }
            string path = "Organisations/" + orgId + "/LorviRio";
            // Guid "N" format has no dashes, so the uid is "CAM-" plus six hex characters, for
            // example CAM-3f9a1c.
            string uid = "CAM-" + Guid.NewGuid().ToString("N").Substring(0, 6);

            // Model classes are fetched without a token, and the answer must be 200 with a
            // non-empty Data.
            var classes = await TestEnv.CallApi(HttpMethod.Get, path + "/ModelClasses");
            Assert.True(classes.Status == 200 && classes.Body["Data"].Any(), "GET LorviRio/ModelClasses: " + TestEnv.Show(classes));

            // Location and division ids go as one-element arrays. The connection details are
            // nested under ConnectionCreds.
            var added = await TestEnv.CallApi(HttpMethod.Post, path + "/AddAsset", new
            {
                AssetUid = uid,
                LocationId = new[] { siteId },
                DivisionId = new[] { divisionId },
                AssetMetadata = new { Name = "Gate camera", Model = "X1", Brand = "Acme" },
                ConnectionCreds = new { Protocol = "rtsp", Connection = new { Ip = "10.0.0.5", Port = 554, StreamPath = "/live" } },
                ModelClasses = new[] { 1, 2 },
            }, s.Token);
            Assert.True(added.Status == 200 && (string)added.Body["Status"] == "Success", "POST LorviRio/AddAsset: " + TestEnv.Show(added));
            int id = (int)added.Body["Data"]["Id"];
            // A recorded POST to /lorvirio/asset whose body holds the uid shows the asset was
            // passed on to the service.
            Assert.Contains(TestEnv.StandInRequests(), r => (string)r["method"] == "POST" && (string)r["path"] == "/lorvirio/asset" && ((string)r["body"]).Contains(uid));

            var listed = await TestEnv.CallApi(HttpMethod.Post, path + "/Assets", new { PageNumber = 1, PageLimit = 50 }, s.Token);
            // SelectTokens gathers AssetUid from every asset on the 50-row page, and one must
            // equal the uid.
            Assert.Contains(listed.Body.SelectTokens("$.Data.Assets[*].AssetUid"), u => (string)u == uid);

            // The update sends only a new Name in AssetMetadata and no ConnectionCreds. Model
            // classes become [3].
            var changed = await TestEnv.CallApi(HttpMethod.Put, path + "/UpdateAsset/" + id, new
            {
                AssetUid = uid,
                LocationId = new[] { siteId },
                DivisionId = new[] { divisionId },
                AssetMetadata = new { Name = "Gate camera 2" },
                ModelClasses = new[] { 3 },
            }, s.Token);
            Assert.True(changed.Status == 200 && (string)changed.Body["Status"] == "Success", "PUT LorviRio/UpdateAsset: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/Assets/" + id, null, s.Token);
            // The read must show the changed Name.
            Assert.Equal("Gate camera 2", (string)read.Body["Data"]["AssetMetadata"]["Name"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/Assets/" + id, null, s.Token);
            Assert.True(deleted.Status == 200 && (string)deleted.Body["Status"] == "Success", "DELETE LorviRio/Assets: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, path + "/Assets/" + id, null, s.Token);
            // gone.Body is indexed without "?", so a null body throws here instead of failing the
            // assertion.
            Assert.NotEqual("Success", (string)gone.Body["Status"]);
        }
    }
}
