using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class OblaLioTests
    {
        // A signed-in member has an image added in a form described by the OblaLio vision service (the stand-in):
        // the image goes to the service with the prompt and the key, and the description comes back; a call with no
        // image is refused.
        [Fact]
        public async Task ImageIsDescribed()
        {
            var s = OrgSetupSession.Create();
            string path = "Organisations/" + s.OrgId + "/OblaLio/DescribeImage";
            // A 3x2 PNG (header and IHDR are what the stand-in reads).
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==");

            var described = await Send(path, s.Token, png);
            Assert.True(described.Status == 200 && (string)described.Body?["Status"] == "Success", "DescribeImage: " + TestEnv.Show(described));
            Assert.Contains("PNG image 3x2 pixels", (string)described.Body.SelectToken("Data.Text"));

            var none = await Send(path, s.Token, null);
            Assert.True(none.Status == 400, "DescribeImage without an image: " + TestEnv.Show(none));
        }

        static Task<(int Status, JToken Body)> Send(string path, string token, byte[] image)
        {
            return TestEnv.CallApi(HttpMethod.Post, path, (Func<HttpContent>)(() =>
            {
                var form = new MultipartFormDataContent();
                form.Add(new StringContent("Incident"), "ModuleKey");
                form.Add(new StringContent("English"), "Language");
                if (image != null)
                {
                    var file = new ByteArrayContent(image);
                    file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    form.Add(file, "Files", "guard-rail.png");
                }
                return form;
            }), token);
        }
    }
}
