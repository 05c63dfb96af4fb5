/*
 * An integration test covers employee recognition pictures and records over HTTP. It seeds the
 * organisation's media size limits in MySQL and uploads a picture through a multipart form,
 * checking that the file lands under TestEnv.Root. It then creates, lists and updates the
 * recognitions. The update carries the full set, so anything it leaves out is expected to
 * disappear.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class EmployeeRecognitionTests
    {
        // A recognition picture is uploaded (one over the size limit, sent as base64, is refused), the organisation's
        // recognitions are added, listed, replaced by an update (one changed, the other dropped) and an empty request is
        // refused.
        [Fact]
        public async Task RecognitionsAreAddedListedAndReplaced()
        {
            var s = OrgSetupSession.Create("Employee Recognition");
            string path = "Organisations/" + s.OrgId + "/EmployeeRecognition";

            // All four size limits are set to 5. The 7-byte upload below must pass, and the
            // 6000-byte base64 one must not.
            using (var db = TestEnv.OpenDb())
                new MySql.Data.MySqlClient.MySqlCommand("INSERT INTO organisation_settings (organisation_id, image_size, file_size, audio_size, video_size) VALUES (" + s.OrgId + ", 5, 5, 5, 5)", db).ExecuteNonQuery();
            // The form is passed as a factory, so each call receives a newly built body.
            System.Func<HttpContent> form = () =>
            {
                var content = new MultipartFormDataContent();
                content.Add(new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }), "file", "medal.png");
                return content;
            };
            var uploaded = (await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/EmployeeRecognitionFileUpload", form, s.Token)).Body;
            // $..FilePath finds the path at any depth of the response.
            string picture = (string)uploaded.SelectToken("$..FilePath");
            Assert.True(picture != null && File.Exists(Path.Combine(TestEnv.Root, "out", "site", picture)), "upload: " + uploaded);
            // The same picture sent as base64 takes the same size limit.
            System.Func<HttpContent> large = () => new MultipartFormDataContent { { new StringContent("data:image/png;base64," + System.Convert.ToBase64String(new byte[6000])), "file" } };
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/EmployeeRecognitionFileUpload", large, s.Token);
            Assert.NotEqual("Success", (string)refused.Body?["Status"]);

            // An empty Recognitions array must be refused.
            var empty = await TestEnv.CallApi(HttpMethod.Post, path, new { Recognitions = new object[0] }, s.Token);
            Assert.NotEqual("Success", (string)empty.Body?["Status"]);

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new
            {
                Recognitions = new[] { new { Description = "Safe driver of the month", Path = picture }, new { Description = "Best housekeeping", Path = "b.png" } }
            }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));

            var list = await TestEnv.CallApi(HttpMethod.Get, path, null, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "GET: " + TestEnv.Show(list));
            // The ids are unknown until listed, so the entry is found by its description prefix,
            // searching each object at any depth.
            var first = list.Body["Data"].Children<JObject>().First(r => ((string)r.SelectToken("$..Description")).StartsWith("Safe driver"));
            int id = (int)first.SelectToken("$..Id");

            // The PUT names only the first id, so the second recognition is expected to be
            // removed.
            var updated = await TestEnv.CallApi(HttpMethod.Put, path, new
            {
                Recognitions = new[] { new { Id = (int?)id, Description = "Safe driver of the year", Path = "a.png" } }
            }, s.Token);
            Assert.True((string)updated.Body?["Status"] == "Success", "PUT: " + TestEnv.Show(updated));

            // Searching the whole body text checks that the new description is there and the
            // dropped one is gone.
            string after = (await TestEnv.CallApi(HttpMethod.Get, path, null, s.Token)).Body.ToString();
            Assert.Contains("Safe driver of the year", after);
            Assert.DoesNotContain("Best housekeeping", after);
        }
    }
}
