/*
 * Takes an asset through its whole life for one organisation from OrgSetupSession. The database is
 * first adjusted so the user and organisation qualify, and then create, read, list, update, QR
 * code, export and delete follow, each using the id that the create returned. Asset bodies go as
 * multipart forms with the JSON in a "data" field, while the export filter is plain JSON. Files
 * named in answers are downloaded through TestEnv.Api and must contain the asset's unique id.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AssetsTests
    {
        // The organisation's admin (with a running licence) registers an asset at a site through the asset form, reads
        // it, finds it in the list, changes it, prints its QR code, exports the list as a file and deletes it; an unknown
        // asset gets its error answer.
        [Fact]
        public async Task AssetIsRegisteredListedChangedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("Assets");
            using (var db = TestEnv.OpenDb())
            {
                // Direct SQL gives the user's row for this organisation role 2 and status 1 before
                // any asset call is made.
                new MySqlCommand("UPDATE user_organisation SET role_id = 2, status = 1 WHERE user_id = " + s.UserId + " AND organisation_id = " + s.OrgId, db).ExecuteNonQuery();
                // An invoice running from yesterday to thirty days ahead, with status 1, covers
                // today at whatever time of day the test runs.
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId
                    + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            }
            string org = "Organisations/" + s.OrgId;
            // PUMP- plus six hex characters keeps the unique asset id distinct on each run.
            string uid = "PUMP-" + Guid.NewGuid().ToString("N").Substring(0, 6);

            // Returns a factory rather than content, so each call builds a fresh multipart body
            // with the object serialised into its "data" part.
            Func<HttpContent> Form(object data) => () => new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(data)), "data" } };

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Assets",
                Form(new { UniqueAssetId = uid, Name = "Fire pump", Brand = "Acme", Model = "X1", AssetType = "Pumps", IncidentLocations = new[] { s.SiteA } }), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Assets: " + TestEnv.Show(created));
            // The create answer holds the new asset inside an Assets array, and the Id of the
            // first entry drives every later call.
            int assetId = (int)created.Body["Data"]["Assets"][0]["Id"];

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Assets/" + assetId, null, s.Token);
            Assert.Equal(uid, (string)read.Body?["Data"]?["Asset"]?["UniqueAssetId"]);
            Assert.Contains(s.SiteA, read.Body["Data"]["Asset"]["LocationIds"].Select(x => (int)x));

            var list = await TestEnv.CallApi(HttpMethod.Get, "Assets?OrgId=" + s.OrgId + "&PageNumber=1&PageLimit=10", null, s.Token);
            // The null-conditional chain turns a missing list into false, so the assert fails with
            // the answer shown instead of throwing.
            Assert.True(((JArray)list.Body?["Data"]?["Assets"])?.Any(a => (int)a["Id"] == assetId) == true, "list: " + TestEnv.Show(list));

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Assets/" + assetId,
                Form(new { Id = assetId, UniqueAssetId = uid, Name = "Fire pump (rebuilt)", Model = "X2", IncidentLocations = new[] { s.SiteA } }), s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Assets: " + TestEnv.Show(changed));
            read = await TestEnv.CallApi(HttpMethod.Get, org + "/Assets/" + assetId, null, s.Token);
            Assert.Equal("Fire pump (rebuilt)", (string)read.Body?["Data"]?["Asset"]?["Name"]);

            var qr = await TestEnv.CallApi(HttpMethod.Get, org + "/Assets/" + assetId + "/Qrcode", null, s.Token);
            string qrPdf = (string)qr.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(qrPdf != null, "Qrcode: " + TestEnv.Show(qr));
            // Backslashes in the returned path are turned into slashes before the QR file is
            // fetched, and its text must carry the unique id.
            Assert.Contains(uid, await TestEnv.Api.GetStringAsync(qrPdf.Replace('\\', '/')));

            var export = await TestEnv.CallApi(HttpMethod.Post, "Assets/Export?Export=true", new { OrgId = new[] { s.OrgId } }, s.Token);
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "Export: " + TestEnv.Show(export));
            Assert.Contains(uid, await TestEnv.Api.GetStringAsync(file));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Assets/" + assetId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "/Assets/" + assetId, null, s.Token);
            // After deletion, the same read gives the not-found message rather than an empty
            // asset.
            Assert.Equal("Asset not found.", (string)gone.Body?["Message"]);
        }
    }
}
