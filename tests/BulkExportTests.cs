/*
 * Checks a permit bulk export from request to download. Permits are inserted into MySQL, and an
 * export filtered to one site is requested and listed. The test then polls the export until its
 * status is Processed and downloads the zip from its Url. The zip must hold one PDF per matching
 * permit and none from the other site.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class BulkExportTests
    {
        // A signed-in user with rights on Bulk Export exports the organisation's permits of one site: the request is
        // listed, the Task Engine stand-in renders each permit and zips them, the webhook marks the export processed, and
        // the export read back links to a zip with one PDF per permit. A request without a body, a filter matching no
        // permit and an unknown export answer their errors.
        [Fact]
        public async Task PermitsAreExportedToAZipOfPdfs()
        {
            var s = OrgSetupSession.Create("Bulk Export", "Permit to work");
            string exports = "Organisations/" + s.OrgId + "/BulkExports/";

            // Both refusals are checked before any permit is inserted, so the empty filter finds
            // no permits from this test.
            Assert.Equal("Invalid input Request", (string)(await TestEnv.CallApi(HttpMethod.Post, exports + "WorkPermit", null, s.Token)).Body["Message"]);
            Assert.Equal("No records found.", (string)(await TestEnv.CallApi(HttpMethod.Post, exports + "WorkPermit", new { Filters = new { } }, s.Token)).Body["Message"]);

            string tag = "BX-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var db = TestEnv.OpenDb())
            {
                // Two permits go to site A and one to site B, each with a uid built from the tag,
                // so the contents of each PDF can be traced back to its permit.
                var insert = new MySqlCommand(@"INSERT INTO permit_to_work (organisation_id, site_id, ptw_uid, ptw_status, status, created_on) VALUES
                    (@o, @a, @u1, 4, 1, UTC_TIMESTAMP()), (@o, @a, @u2, 3, 1, UTC_TIMESTAMP()), (@o, @b, @u3, 3, 1, UTC_TIMESTAMP())", db);
                insert.Parameters.AddWithValue("@o", s.OrgId);
                insert.Parameters.AddWithValue("@a", s.SiteA);
                insert.Parameters.AddWithValue("@b", s.SiteB);
                insert.Parameters.AddWithValue("@u1", tag + "-1");
                insert.Parameters.AddWithValue("@u2", tag + "-2");
                insert.Parameters.AddWithValue("@u3", tag + "-3");
                insert.ExecuteNonQuery();
            }

            var started = await TestEnv.CallApi(HttpMethod.Post, exports + "WorkPermit", new { Filters = new { SiteId = new[] { s.SiteA } } }, s.Token);
            Assert.True((string)started.Body?["Status"] == "Success", "POST WorkPermit: " + TestEnv.Show(started));

            var list = await TestEnv.CallApi(HttpMethod.Post, exports + "All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            // Single requires this to be the organisation's only export, and its stored filter
            // must echo site A.
            var item = list.Body["Data"]["Items"].Single();
            Assert.Equal(new[] { s.SiteA }, item["Filters"]["SiteId"].ToObject<int[]>());
            int exportId = (int)item["Id"];

            JToken export = null;
            // It polls up to 240 times, 500 ms apart, for about two minutes, and stops once the
            // status reads Processed; export stays null until the first read.
            for (int i = 0; i < 240 && (string)export?["Status"] != "Processed"; i++)
            {
                await Task.Delay(500);
                export = (await TestEnv.CallApi(HttpMethod.Get, exports + exportId, null, s.Token)).Body["Data"];
            }
            Assert.True((string)export?["Status"] == "Processed", "export " + exportId + ": " + export);

            // A separate HttpClient fetches the Url, which is used as given rather than through
            // TestEnv.
            using (var client = new HttpClient())
            using (var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync((string)export["Url"]))))
            {
                // Two entries are expected, one for each permit at site A.
                Assert.Equal(2, zip.Entries.Count);
                foreach (var entry in zip.Entries)
                {
                    using (var reader = new StreamReader(entry.Open(), Encoding.ASCII))
                    {
                        string pdf = reader.ReadToEnd();
                        Assert.StartsWith("%PDF", pdf);
                        // Each PDF is read as ASCII text so that a tag-based uid can be found in
                        // it, and the uid of the site B permit must appear in none of them.
                        Assert.Contains(tag + "-", pdf);
                        Assert.DoesNotContain(tag + "-3", pdf);
                    }
                }
            }

            // An id 100000 past the real one answers the not-found message.
            Assert.Equal("Bulk export not found.", (string)(await TestEnv.CallApi(HttpMethod.Get, exports + (exportId + 100000), null, s.Token)).Body["Message"]);
        }
    }
}
