/*
 * Exercises periodic health checkups through the running API after writing the checkup UID format
 * straight into the organisation's preferences. Both tests first create a process, because each
 * checkup names one. The first test creates a setup, changes it to two sites and checks its
 * history. It then records, changes, lists, exports and deletes a checkup, and finally deletes the
 * setup. The second test sends sectioned data holding one check name twice and opens the exported
 * workbook as a zip archive to find both values in its shared strings.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PeriodicHealthCheckupTests
    {
        // In an organisation with a checkup UID format, its health checkup setup and a user's periodic checkup in a process on a site are created, read, listed,
        // changed, exported to a file and deleted by a signed-in user with rights on Periodic Health Checkup; an unknown
        // checkup is refused.
        [Fact]
        public async Task CheckupIsRecordedChangedExportedAndDeleted()
        {
            var s = OrgSetupSession.Create("Periodic Health Checkup", "Processes");
            string org = "Organisations/" + s.OrgId;
            // Deletes any existing preferences row before inserting, so the organisation ends with
            // one row whose page flags hold only the checkup UID format. Both statements run as
            // one command on one connection.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId
                    + ", '[{\"PeriodicHealthCheckupUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]')", db).ExecuteNonQuery();

            // The process id from this response is the ProcessId every checkup below names.
            var process = await TestEnv.CallApi(HttpMethod.Post, org + "/Processes", new { ProcessName = "Welding" }, s.Token);
            int processId = (int)process.Body["Data"]["ProcessId"];

            // Config carries one numeric field named BP, the same key the checkup data below uses.
            // SiteIds starts with SiteA only.
            var setup = await TestEnv.CallApi(HttpMethod.Post, org + "/HealthCheckupSetup",
                new { Name = "Annual", Description = "Yearly checkup", Config = new { Fields = new[] { new { Name = "BP", Type = "number" } } }, SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)setup.Body?["Status"] == "Success", "POST HealthCheckupSetup: " + TestEnv.Show(setup));
            int setupId = (int)setup.Body["Data"]["Id"];
            // The update renames the setup and widens it to SiteA and SiteB, so the read must
            // return the new name and two site ids.
            var setupChanged = await TestEnv.CallApi(HttpMethod.Put, org + "/HealthCheckupSetup/" + setupId, new { Name = "Annual review", SiteIds = new[] { s.SiteA, s.SiteB } }, s.Token);
            Assert.True((string)setupChanged.Body?["Status"] == "Success", "PUT HealthCheckupSetup/{id}: " + TestEnv.Show(setupChanged));
            var setupRead = await TestEnv.CallApi(HttpMethod.Get, org + "/HealthCheckupSetup/" + setupId, null, s.Token);
            Assert.Equal("Annual review", (string)setupRead.Body["Data"]["Name"]);
            Assert.Equal(2, setupRead.Body["Data"]["SiteIds"].Count());
            var history = await TestEnv.CallApi(HttpMethod.Get, org + "/HealthCheckupSetup/" + setupId + "/History", null, s.Token);
            // A RecordCount of 2 is expected after one create and one update. SelectToken gives
            // null if any part of the path is missing, and the int? cast then fails the comparison
            // with the response shown.
            Assert.True((int?)history.Body?.SelectToken("$.Data.History.RecordCount") == 2, "GET HealthCheckupSetup/{id}/History: " + TestEnv.Show(history));
            // These list requests page with PageSize, not the PageLimit used by the other modules'
            // listings.
            var setups = await TestEnv.CallApi(HttpMethod.Post, org + "/HealthCheckupSetup/List", new { PageNumber = 1, PageSize = 10 }, s.Token);
            Assert.Contains("Annual review", setups.Body.ToString());

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/PeriodicHealthCheckup",
                new { UserId = s.UserId, ProcessId = processId, SiteId = s.SiteA, CheckupDate = "2026-11-02T00:00:00Z", CheckupData = new { BP = "120/80" } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST PeriodicHealthCheckup: " + TestEnv.Show(created));
            // Takes the Id at any depth of the response. SelectToken throws if more than one Id
            // token matches.
            int id = (int)created.Body.SelectToken("$..Id");

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/PeriodicHealthCheckup/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET PeriodicHealthCheckup/{id}: " + TestEnv.Show(read));
            Assert.Contains("120/80", read.Body.ToString());

            // The update resends every field with a new date and a new BP value, and the list is
            // then searched for that new value.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/PeriodicHealthCheckup/" + id,
                new { UserId = s.UserId, ProcessId = processId, SiteId = s.SiteA, CheckupDate = "2026-11-03T00:00:00Z", CheckupData = new { BP = "118/76" } }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT PeriodicHealthCheckup/{id}: " + TestEnv.Show(changed));

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/PeriodicHealthCheckup/List", new { PageNumber = 1, PageSize = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST PeriodicHealthCheckup/List: " + TestEnv.Show(list));
            Assert.Contains("118/76", list.Body.ToString());

            var exported = await TestEnv.CallApi(HttpMethod.Post, org + "/PeriodicHealthCheckup/Export", new { }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST PeriodicHealthCheckup/Export: " + TestEnv.Show(exported));
            string file = (string)exported.Body.SelectToken("$..FilePath");
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "no exported file " + file);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/PeriodicHealthCheckup/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE PeriodicHealthCheckup/{id}: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "/PeriodicHealthCheckup/" + id, null, s.Token);
            // After the delete, only a status other than Success is required; any message is
            // accepted.
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);

            var setupDeleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/HealthCheckupSetup/" + setupId, null, s.Token);
            Assert.True((string)setupDeleted.Body?["Status"] == "Success", "DELETE HealthCheckupSetup/{id}: " + TestEnv.Show(setupDeleted));
            var setupGone = await TestEnv.CallApi(HttpMethod.Get, org + "/HealthCheckupSetup/" + setupId, null, s.Token);
            // The missing setup is recognised by its exact message text.
            Assert.Equal("Health checkup setup not found for this organisation", (string)setupGone.Body?["Message"]);
        }

        // A checkup with a check of the same name ("Hb") in two sections: the user's details export shows each section's
        // own value, 15.7 as well as 13.1.
        [Fact]
        public async Task DetailsExportShowsEachSectionsOwnValueOfASameNamedCheck()
        {
            var s = OrgSetupSession.Create("Periodic Health Checkup", "Processes");
            string org = "Organisations/" + s.OrgId;
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId
                    + ", '[{\"PeriodicHealthCheckupUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]')", db).ExecuteNonQuery();
            var process = await TestEnv.CallApi(HttpMethod.Post, org + "/Processes", new { ProcessName = "Welding" }, s.Token);
            int processId = (int)process.Body["Data"]["ProcessId"];

            // Sections A and B each hold a check named Hb with a different value. Both numbers can
            // appear in the export only if each section's value is kept apart.
            var data = JObject.Parse("{\"Sections\":[{\"SectionName\":\"A\",\"Rank\":1,\"Checks\":[{\"Id\":\"1_1\",\"Check\":\"Hb\",\"Type\":\"number\",\"Value\":\"13.1\"}]},"
                + "{\"SectionName\":\"B\",\"Rank\":2,\"Checks\":[{\"Id\":\"2_1\",\"Check\":\"Hb\",\"Type\":\"number\",\"Value\":\"15.7\"}]}]}");
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/PeriodicHealthCheckup",
                new { UserId = s.UserId, ProcessId = processId, SiteId = s.SiteA, CheckupDate = "2026-11-02T00:00:00Z", CheckupData = data }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST PeriodicHealthCheckup: " + TestEnv.Show(created));

            // The details export is addressed by user id, not checkup id, and is a GET, unlike the
            // list export.
            var exported = await TestEnv.CallApi(HttpMethod.Get, org + "/PeriodicHealthCheckup/" + s.UserId + "/DetailsExport", null, s.Token);
            string file = (string)exported.Body?.SelectToken("$..FilePath");
            Assert.True(file != null, "GET PeriodicHealthCheckup/{userId}/DetailsExport: " + TestEnv.Show(exported));
            // The exported xlsx is a zip archive whose xl/sharedStrings.xml holds text cells.
            // Matching >13.1< and >15.7< therefore needs each value written as the whole text of a
            // cell.
            using (var zip = new ZipArchive(File.OpenRead(Path.Combine(TestEnv.Root, "out", "site", file))))
            using (var reader = new StreamReader(zip.GetEntry("xl/sharedStrings.xml").Open()))
            {
                string text = reader.ReadToEnd();
                Assert.Contains(">13.1<", text);
                Assert.Contains(">15.7<", text);
            }
        }
    }
}
