using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class EmployeeRecognitionTests
    {
        // An organisation's recognitions are added, listed, replaced by an update (one changed, the other dropped) and an
        // empty request is refused.
        [Fact]
        public async Task RecognitionsAreAddedListedAndReplaced()
        {
            var s = OrgSetupSession.Create("Employee Recognition");
            string path = "Organisations/" + s.OrgId + "/EmployeeRecognition";

            var empty = await TestEnv.CallApi(HttpMethod.Post, path, new { Recognitions = new object[0] }, s.Token);
            Assert.NotEqual("Success", (string)empty.Body?["Status"]);

            var created = await TestEnv.CallApi(HttpMethod.Post, path, new
            {
                Recognitions = new[] { new { Description = "Safe driver of the month", Path = "a.png" }, new { Description = "Best housekeeping", Path = "b.png" } }
            }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST: " + TestEnv.Show(created));

            var list = await TestEnv.CallApi(HttpMethod.Get, path, null, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "GET: " + TestEnv.Show(list));
            var first = list.Body["Data"].Children<JObject>().First(r => ((string)r.SelectToken("$..Description")).StartsWith("Safe driver"));
            int id = (int)first.SelectToken("$..Id");

            var updated = await TestEnv.CallApi(HttpMethod.Put, path, new
            {
                Recognitions = new[] { new { Id = (int?)id, Description = "Safe driver of the year", Path = "a.png" } }
            }, s.Token);
            Assert.True((string)updated.Body?["Status"] == "Success", "PUT: " + TestEnv.Show(updated));

            string after = (await TestEnv.CallApi(HttpMethod.Get, path, null, s.Token)).Body.ToString();
            Assert.Contains("Safe driver of the year", after);
            Assert.DoesNotContain("Best housekeeping", after);
        }
    }
}
