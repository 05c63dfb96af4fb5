/*
 * Tests library categories and documents through the HTTP routes. The organisation's short code,
 * settings and UID format are first written with SQL. Together with the category's short code they
 * fix the first document's UID. Documents are sent as multipart forms built by Form. Every later
 * call uses the category, document and comment ids returned by earlier calls. The ending re-files
 * a document under a deleted one's name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LibraryTests
    {
        // A library category is created (a second of the same name is refused), renamed with its history, and a
        // document with a file is filed under it with a UID of the organisation's format; the document is listed,
        // read, changed, commented on (with a file on the comment), exported to a spreadsheet and deleted.
        [Fact]
        public async Task DocumentIsFiledCommentedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("Library");
            // The organisation's short code is set to LIB and a settings row is added. The
            // preferences row is replaced with the format L_SSC, OrganisationShortCode,
            // LibraryCategoryShortCode and FiveDigitSerialNumber, joined by "/". With the
            // category's LP this gives "L/LIB/LP/00001" for the first document.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE organisations SET short_code = 'LIB' WHERE id = " + s.OrgId + "; " +
                                 "INSERT INTO organisation_settings (organisation_id, image_size, file_size) VALUES (" + s.OrgId + ", 500, 500); " +
                                 "DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (" + s.OrgId + ", " +
                                 "'[{\"LibraryUIDFormatOptions\":{\"Attributes\":[\"L_SSC\",\"OrganisationShortCode\",\"LibraryCategoryShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]', '[]')", db).ExecuteNonQuery();
            string org = "Organisations/" + s.OrgId;

            var category = await TestEnv.CallApi(HttpMethod.Post, org + "/Library/Category", new { Name = "Lifting Plans", ShortCode = "LP" }, s.Token);
            Assert.True((string)category.Body?["Status"] == "Success", "POST Library/Category: " + TestEnv.Show(category));
            int categoryId = (int)category.Body["Data"]["Id"];
            // A second category named "Lifting Plans" is refused with HTTP 400. Here the HTTP
            // status is checked, not the body Status.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "/Library/Category", new { Name = "Lifting Plans" }, s.Token)).Status);
            // The rename's answer is not checked. Instead, the history must hold an entry whose
            // Comments mention the new name.
            await TestEnv.CallApi(HttpMethod.Put, org + "/Library/Category/" + categoryId, new { Name = "Lift Plans" }, s.Token);
            var categoryHistory = await TestEnv.CallApi(HttpMethod.Get, org + "/Library/Category/" + categoryId + "/History", null, s.Token);
            Assert.Contains(categoryHistory.Body["Data"]["History"], h => ((string)h["Comments"]).Contains("Lift Plans"));

            // The fields go as JSON in "Request", with plan.pdf beside them.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/LibraryDocument", Form(new { Name = "Tower Crane Plan", Keywords = new[] { "crane" }, CategoryIds = new[] { categoryId } }, "plan.pdf"), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST LibraryDocument: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            // 00001 is the serial of the first document in this new organisation and category.
            Assert.Equal("L/LIB/LP/00001", (string)created.Body["Data"]["Uid"]);
            // Without CategoryIds the document is refused with HTTP 400.
            var noCategory = await TestEnv.CallApi(HttpMethod.Post, org + "/LibraryDocument", Form(new { Name = "Loose Paper" }, "loose.pdf"), s.Token);
            Assert.Equal(400, noCategory.Status);

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/Documents/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.Contains(list.Body["Data"]["Documents"], d => (int)d["Id"] == id);
            // A null fileName sends no file. The read below must still find the attachment from
            // the first POST on disk under out/site.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/LibraryDocument/" + id, Form(new { Name = "Tower Crane Lift Plan", CategoryIds = new[] { categoryId } }, null), s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT LibraryDocument: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/document/" + id, null, s.Token);
            Assert.Equal("Tower Crane Lift Plan", (string)read.Body["Data"]["Name"]);
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", (string)read.Body["Data"]["Attachment"]["FilePath"])));

            // The comment body is a bare string, not an object. Its returned id addresses the
            // upload below.
            var comment = await TestEnv.CallApi(HttpMethod.Post, org + "/Library/Document/" + id + "/Comment", "Checked on site", s.Token);
            int commentId = (int)comment.Body["Data"]["Id"];
            // Form(null, ...) sends only the file, with no "Request" part.
            var upload = await TestEnv.CallApi(HttpMethod.Post, org + "/LibraryDocument/" + id + "/Comment/" + commentId + "/Upload", Form(null, "signed.pdf"), s.Token);
            Assert.True((string)upload.Body?["Status"] == "Success", "POST comment upload: " + TestEnv.Show(upload));
            var history = await TestEnv.CallApi(HttpMethod.Get, org + "/Library/Document/" + id + "/History", null, s.Token);
            // Single fails if the comment's id is missing or repeated in the history. Its one
            // attachment must keep the uploaded name.
            var commented = history.Body["Data"]["History"].Single(h => (int)h["Id"] == commentId);
            Assert.Equal("signed.pdf", (string)commented["Attachments"].Single()["FileName"]);

            var export = await TestEnv.CallApi(HttpMethod.Post, org + "/library/Export", new { }, s.Token);
            // The path is read at the fixed Data.ExportResponse.FilePath. If it is absent, file is
            // null and the assertion fails with the response.
            string file = (string)export.Body.SelectToken("$.Data.ExportResponse.FilePath");
            Assert.True(file != null && File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "POST library/Export: " + TestEnv.Show(export));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Library/Document/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Library/Document: " + TestEnv.Show(deleted));
            // After the delete, the read answers HTTP 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/document/" + id, null, s.Token)).Status);

            // The deleted document's name is free again: a new document of that name is filed under the category.
            var refiled = await TestEnv.CallApi(HttpMethod.Post, org + "/LibraryDocument", Form(new { Name = "Tower Crane Lift Plan", CategoryIds = new[] { categoryId } }, "plan.pdf"), s.Token);
            Assert.True((string)refiled.Body?["Status"] == "Success", "POST LibraryDocument with a deleted one's name: " + TestEnv.Show(refiled));
        }

        // The document's fields go as JSON in the form field "Request", a small file (if named) beside them.
        static Func<HttpContent> Form(object request, string fileName)
        {
            // Each call of the returned function builds new content. With both arguments null, the
            // form is empty. The file bytes are the same short UTF-8 text whatever the name.
            return () =>
            {
                var form = new MultipartFormDataContent();
                if (request != null)
                    form.Add(new StringContent(JsonConvert.SerializeObject(request)), "Request");
                if (fileName != null)
                    form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("%PDF-1.4 library test")), "file", fileName);
                return form;
            };
        }
    }
}
