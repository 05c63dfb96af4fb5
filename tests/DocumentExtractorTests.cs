/*
 * Tests template upload and listing for the document extractor through multipart posts built by
 * Upload. The same helper sends a good file, no file and a non-JSON file, so only the form content
 * differs between the three calls.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class DocumentExtractorTests
    {
        // A signed-in user uploads an extraction template to the document extractor (the stand-in) and finds it in the
        // template list; an upload with no file, or a file that is not a template, is refused.
        [Fact]
        public async Task TemplateIsUploadedAndListed()
        {
            var s = OrgSetupSession.Create();
            string root = "Organisations/" + s.OrgId + "/DocumentExtractor/Templates";
            // Eight hex digits from a new GUID keep the template name unique, so finding it in the
            // list ties it to this upload.
            string name = "sheet_" + Guid.NewGuid().ToString("N").Substring(0, 8);

            var uploaded = await Upload(root + "/Upload", s.Token, name + ".json", "{\"fields\":[{\"name\":\"employee\",\"type\":\"text\"}]}");
            Assert.True((string)uploaded.Body?["Status"] == "Success", "Upload: " + TestEnv.Show(uploaded));
            // The file goes up as name + ".json", and the answer's template_name must be the name
            // without that extension.
            Assert.Equal(name, (string)uploaded.Body.SelectToken("Data.template_name"));

            var listed = await TestEnv.CallApi(HttpMethod.Get, root + "/List", null, s.Token);
            Assert.True((string)listed.Body?["Status"] == "Success", "List: " + TestEnv.Show(listed));
            // Data.templates is read as a list of strings.
            Assert.Contains(name, listed.Body.SelectToken("Data.templates").Values<string>());

            // With a null file name the form carries only the "kind" field.
            var empty = await Upload(root + "/Upload", s.Token, null, null);
            Assert.True((string)empty.Body?.SelectToken("Status") == "Fail", "Upload without a file: " + TestEnv.Show(empty));
            // The file has the right extension and content type, but its text is not JSON.
            var notJson = await Upload(root + "/Upload", s.Token, "broken.json", "not a template");
            Assert.True((string)notJson.Body?.SelectToken("Status") == "Fail", "Upload of a non-template: " + TestEnv.Show(notJson));
        }

        /// <summary>
        /// Returns what CallApi returns: the HTTP status and the parsed body. It passes a factory,
        /// so each call builds its own form, whose "kind" field is always "template". The
        /// application/json file part is added only when fileName is set, and then text must not be
        /// null, because GetBytes throws on a null string.
        /// </summary>
        static Task<(int Status, JToken Body)> Upload(string path, string token, string fileName, string text)
        {
            return TestEnv.CallApi(HttpMethod.Post, path, (Func<HttpContent>)(() =>
            {
                var form = new MultipartFormDataContent();
                form.Add(new StringContent("template"), "kind");
                if (fileName != null)
                {
                    var file = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
                    file.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    form.Add(file, "file", fileName);
                }
                return form;
            }), token);
        }
    }
}
