/*
 * Runs the company endpoints of a new organisation from creation to export, then checks two error
 * answers. Create and update go as multipart forms built by SendForm: JSON in a "data" part, plus
 * an optional file. The id returned on creation builds the later paths. The export answers with a
 * path relative to out/site under TestEnv.Root, and the file there is read as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ContractorsTests
    {
        // A company is created from a multipart form (its fields as JSON in "data", a file as its attachment), read,
        // listed, renamed and exported to a CSV file by a signed-in user with rights on Companies; a company without a
        // name and an unknown company get their error answers.
        [Fact]
        public async Task CompanyIsCreatedChangedAndExported()
        {
            var s = OrgSetupSession.Create("Companies");
            string org = "Organisations/" + s.OrgId;

            // The company is created with one attachment named permit.pdf and one site, SiteA. The
            // read below expects exactly those back.
            var created = await SendForm(HttpMethod.Post, org + "/Contractors", new { CompanyName = "Harbour Cranes", CompanyShortCode = "HC", IsActive = 1, SiteIds = new[] { s.SiteA } }, "permit.pdf", s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Contractors: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Contractor"]["Id"];

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Contractors/" + id, null, s.Token);
            // Single() throws unless exactly one attachment came back, so a duplicated upload
            // fails here as well.
            Assert.Equal("permit.pdf", (string)read.Body["Data"]["Contractor"]["Attachments"].Single()["FileName"]);
            Assert.Equal(s.SiteA, (int)read.Body["Data"]["Contractor"]["SiteIds"].Single());

            // The update sends no file and adds SiteB. Only the new name is checked afterwards,
            // through the search.
            var changed = await SendForm(HttpMethod.Put, org + "/Contractors/" + id, new { CompanyName = "Harbour Cranes Ltd", CompanyShortCode = "HC", IsActive = 1, SiteIds = new[] { s.SiteA, s.SiteB } }, null, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Contractors: " + TestEnv.Show(changed));
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/Contractors/All", new { SearchTerm = "Harbour" }, s.Token);
            // Single() needs the search "Harbour" to match exactly one company, which holds in an
            // organisation created for this test.
            Assert.Equal("Harbour Cranes Ltd", (string)list.Body["Data"]["Contractors"].Single()["CompanyName"]);

            var export = await TestEnv.CallApi(HttpMethod.Post, org + "/Contractors/Export", new { Column = new[] { "Company Name", "Sites" } }, s.Token);
            // Each null-conditional step gives null if a level is missing, so the assertion below
            // shows the response instead of throwing.
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "POST Contractors/Export: " + TestEnv.Show(export));
            Assert.Contains("Harbour Cranes Ltd", File.ReadAllText(Path.Combine(TestEnv.Root, "out", "site", file)));

            var noName = await SendForm(HttpMethod.Post, org + "/Contractors", new { CompanyName = "" }, null, s.Token);
            Assert.Equal(400, noName.Status);
            // An id 100000 above the new one stands for a company that is not there, and the
            // answer must be 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Contractors/" + (id + 100000), null, s.Token)).Status);
        }

        // The company's fields go as JSON in the form field "data", a file (if named) beside them.
        internal static Task<(int Status, JToken Body)> SendForm(HttpMethod method, string path, object data, string fileName, string token)
        {
            // Each call of this function builds a new MultipartFormDataContent, so no content
            // object is shared between sends. CallApi receives the function, not built content.
            Func<HttpContent> form = () =>
            {
                var content = new MultipartFormDataContent();
                // The anonymous object is serialized with Newtonsoft.Json into the part named
                // "data", whatever fields the caller chose.
                content.Add(new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data)), "data");
                if (fileName != null)
                {
                    // The file is a short fixed text that starts like a PDF and is labelled
                    // application/pdf. It goes in the part "file" under the caller's file name.
                    var file = new ByteArrayContent(Encoding.UTF8.GetBytes("%PDF-1.4 permit"));
                    file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    content.Add(file, "file", fileName);
                }
                return content;
            };
            return TestEnv.CallApi(method, path, form, token);
        }
    }
}
