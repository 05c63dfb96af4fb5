/*
 * Tests Library V2 folders through the HTTP routes, all under one signed-in session. A folder and
 * a sub-folder are made with the same configuration. A name already in use is refused. The folder
 * is then listed, renamed, and given a document without attachment whose checks are set. One read
 * then confirms all of this at once: new name, configuration value, sub-folder and attachment
 * checks. After the delete the folder no longer reads as Success.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LibraryV2Tests
    {
        // A signed-in user with rights on Library V2 makes a folder with its configuration and a sub-folder, lists,
        // reads, renames it, adds a document with its checks, and deletes the folder; a second folder of the same
        // name is refused, and a deleted folder is not found.
        [Fact]
        public async Task FolderIsMadeChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Library V2");
            string root = "Organisations/" + s.OrgId + "/Libraryv2";
            // One section with one text check. Its value "Safety office" is looked for in the
            // folder's configuration on read.
            var config = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Folder\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Owner\",\"Type\":\"text\",\"Value\":\"Safety office\"}]}]}");

            // A top-level folder has no ParentLibraryId. CategoryId is sent as 0.
            var made = await TestEnv.CallApi(HttpMethod.Post, root, new { Name = "Procedures", SiteId = s.SiteA, CategoryId = 0, FolderConfiguration = config }, s.Token);
            Assert.True((string)made.Body?["Status"] == "Success", "POST Libraryv2: " + TestEnv.Show(made));
            int id = (int)made.Body.SelectToken("Data.Id");
            // The same name and site as the first folder, and the body Status must be "Error".
            var twice = await TestEnv.CallApi(HttpMethod.Post, root, new { Name = "Procedures", SiteId = s.SiteA, CategoryId = 0, FolderConfiguration = config }, s.Token);
            Assert.True((string)twice.Body?["Status"] == "Error", "POST Libraryv2 with a name in use: " + TestEnv.Show(twice));
            // ParentLibraryId ties this folder to the first, and it shows up later as
            // ChildLibraries[0].
            var child = await TestEnv.CallApi(HttpMethod.Post, root, new { Name = "Lifting", SiteId = s.SiteA, CategoryId = 0, ParentLibraryId = id, FolderConfiguration = config }, s.Token);
            Assert.True((string)child.Body?["Status"] == "Success", "POST Libraryv2 (sub-folder): " + TestEnv.Show(child));

            var list = await TestEnv.CallApi(HttpMethod.Post, root + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST Libraryv2/All: " + TestEnv.Show(list));
            // TotalRecords 2 counts the folder and its sub-folder; the refused duplicate added
            // nothing.
            Assert.Equal(2, (int)list.Body.SelectToken("Data.TotalRecords"));

            var renamed = await TestEnv.CallApi(HttpMethod.Put, root + "/" + id, new { Name = "Work procedures", FolderConfiguration = config }, s.Token);
            Assert.True((string)renamed.Body?["Status"] == "Success", "PUT Libraryv2: " + TestEnv.Show(renamed));

            // No body is sent, and the query flag asks for a document without an attachment. The
            // answer's keys are read in lower case at Data.documents[0].id.
            var document = await TestEnv.CallApi(HttpMethod.Post, root + "/" + id + "/Documents?addDocumentWithoutAttachment=true", null, s.Token);
            Assert.True((string)document.Body?["Status"] == "Success", "POST Documents: " + TestEnv.Show(document));
            int documentId = (int)document.Body.SelectToken("Data.documents[0].id");
            // The checks are keyed by folder and attachment id. The object {Reviewed: "yes"} is
            // read back at Attachments[0].Checks.
            var checks = await TestEnv.CallApi(HttpMethod.Put, root + "/" + id + "/AttachmentChecks",
                new { LibraryId = id, AttachmentId = documentId, Checks = new { Reviewed = "yes" } }, s.Token);
            Assert.True((string)checks.Body?["Status"] == "Success", "PUT AttachmentChecks: " + TestEnv.Show(checks));

            var read = await TestEnv.CallApi(HttpMethod.Get, root + "/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET Libraryv2: " + TestEnv.Show(read));
            // The read nests everything under Data.library. Single below fails unless the folder
            // has exactly one attachment.
            var library = read.Body.SelectToken("Data.library");
            Assert.Equal("Work procedures", (string)library["Name"]);
            Assert.Contains("Safety office", library["FolderConfiguration"].ToString());
            Assert.Equal("Lifting", (string)library.SelectToken("ChildLibraries[0].Name"));
            Assert.Equal("yes", (string)library["Attachments"].Single()["Checks"]["Reviewed"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, root + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Libraryv2: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, root + "/" + id, null, s.Token);
            // Any Status but "Success" passes, a null body included.
            Assert.True((string)gone.Body?["Status"] != "Success", "GET a deleted folder: " + TestEnv.Show(gone));
        }
    }
}
