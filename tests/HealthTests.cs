/*
 * Exercises the organisation's Health routes over HTTP through TestEnv.CallApi. Each test first
 * gets a fresh organisation, two sites and a signed-in user from OrgSetupSession.Create, then
 * writes the rows the routes need straight into MySQL. Prepare can only run after a health type
 * exists, because it writes that type's id into the organisation's page flags; it returns the id
 * of the open status that every request then carries. Each step checks the answer's Status before
 * reading ids out of its Data, and TestEnv.Show puts the whole answer into the failure message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class HealthTests
    {
        // A signed-in user with rights on Health sets up a health record type for a site, records a health request of
        // that type, reads (its comments not from another organisation), lists, changes and exports it, then deletes the request and the type; a type without a name
        // and an unknown type get their error answers.
        [Fact]
        public async Task HealthTypeAndRequestAreRecordedChangedExportedAndDeleted()
        {
            // The session has rights on Health only, and org is the route prefix that every call
            // below builds on.
            var s = OrgSetupSession.Create("Health");
            string org = "Organisations/" + s.OrgId + "/Health";
            // The configuration holds no sections. The PUT below sends the same object again, so
            // the type's configuration stays empty after the rename.
            var config = JObject.Parse("{\"Sections\":[]}");

            var type = await TestEnv.CallApi(HttpMethod.Post, org + "/Type", new { Name = "First Aid", Description = "minor", SiteIds = new[] { s.SiteA }, Configuration = config }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST Health/Type: " + TestEnv.Show(type));
            // The type's id is read from Data.Id of the create answer. Prepare, the request's
            // CategoryId and the unknown-type check further down (this id plus 100000) are all
            // derived from it.
            int typeId = (int)type.Body["Data"]["Id"];
            // The PUT renames the type and widens it from site A to sites A and B. The GET that
            // follows passes only if the new name is somewhere in its body.
            var renamed = await TestEnv.CallApi(HttpMethod.Put, org + "/Type/" + typeId, new { Name = "First Aid Case", SiteIds = new[] { s.SiteA, s.SiteB }, Configuration = config }, s.Token);
            Assert.True((string)renamed.Body?["Status"] == "Success", "PUT Health/Type: " + TestEnv.Show(renamed));
            var readType = await TestEnv.CallApi(HttpMethod.Get, org + "/Type/" + typeId, null, s.Token);
            Assert.Contains("First Aid Case", readType.Body.ToString());

            // Prepare has to come after the type is created, because the page flags it writes list
            // this type id; the value it returns is the open status id.
            int statusId = Prepare(s, typeId);
            // One section with one text check. The PUT below sends the same checks unchanged, so
            // only its Location differs from the create.
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Injury\",\"Type\":\"text\",\"Value\":\"Cut on the left hand\"}]}]}");
            // The request ties itself to the type through CategoryId and to the open status
            // through HealthStatusId, and names the signed-in user as the patient.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Request", new { OrganisationId = s.OrgId, SiteId = s.SiteA, CategoryId = typeId, HealthStatusId = statusId, HealthChecks = checks, PatientType = 1, PatientId = s.UserId, PatientName = "Set Up" }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Health/Request: " + TestEnv.Show(created));
            int healthId = (int)created.Body["Data"]["HealthRequestId"];

            // The PUT resends every field of the create plus a Location. The GET that follows must
            // contain that location, which shows the change was stored and not just acknowledged.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Request/" + healthId, new { OrganisationId = s.OrgId, SiteId = s.SiteA, CategoryId = typeId, HealthStatusId = statusId, HealthChecks = checks, PatientType = 1, PatientId = s.UserId, PatientName = "Set Up", Location = "Workshop" }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Health/Request: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Request/" + healthId, null, s.Token);
            Assert.Contains("Workshop", read.Body.ToString());
            // The request's comments are read under its own organisation, not under another one.
            Assert.Equal("Success", (string)(await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/HealthRecordType/" + healthId + "/Comments", null, s.Token)).Body?["Status"]);
            // A second organisation with its own user and token. Asking for the first
            // organisation's request id under this organisation's path must answer anything but
            // Success.
            var other = OrgSetupSession.Create("Health");
            var foreign = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + other.OrgId + "/HealthRecordType/" + healthId + "/Comments", null, other.Token);
            Assert.NotEqual("Success", (string)foreign.Body?["Status"]);
            // The list is a POST with paging. The check searches the body's indented JSON text for
            // "\"Id\": " followed by the id, so it depends on that spacing in JToken.ToString().
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/List", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.Contains("\"Id\": " + healthId, list.Body.ToString());

            // The export asks for three columns. The FilePath it returns is relative to out/site
            // under TestEnv.Root, and the ?. chain leaves it null when any level of the answer is
            // missing.
            var export = await TestEnv.CallApi(HttpMethod.Post, org + "/Export", new { Column = new[] { "Uid", "Site", "Status" } }, s.Token);
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "POST Health/Export: " + TestEnv.Show(export));
            // Take(4) reads only the first four bytes of the written file, and they must equal the
            // fixed byte signature listed here. A file shorter than four bytes fails the Equal.
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, File.ReadAllBytes(Path.Combine(TestEnv.Root, "out", "site", file)).Take(4).ToArray());

            // The delete route is Health/{id}, not Health/Request/{id}. Afterwards a GET on the
            // request route must answer 404.
            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/" + healthId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Health: " + TestEnv.Show(deleted));
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Request/" + healthId, null, s.Token)).Status);
            // The type is deleted only after the request that refers to it has been deleted.
            var typeDeleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/HealthTypes/" + typeId, null, s.Token);
            Assert.True((string)typeDeleted.Body?["Status"] == "Success", "DELETE Health/HealthTypes: " + TestEnv.Show(typeDeleted));

            // A type with an empty Name and no Configuration must be refused with 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "/Type", new { Name = "", SiteIds = new[] { s.SiteA } }, s.Token)).Status);
            // Adding 100000 to a freshly created id gives an id that should not exist, so the GET
            // is expected to answer 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Type/" + (typeId + 100000), null, s.Token)).Status);
        }

        // A health request whose text check holds a date-like text is recorded and changed: the check is still text against
        // the type's text check, so neither POST nor PUT Health/Request refuses it as a schema mismatch.
        [Fact]
        public async Task RequestWithDateLikeTextCheckIsRecordedAndChanged()
        {
            var s = OrgSetupSession.Create("Health");
            string org = "Organisations/" + s.OrgId + "/Health";
            // The type has one text check, c1, with an empty value. The request's checks below
            // reuse its section id, check id and Type, and change only the Value.
            var config = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Injury\",\"Type\":\"text\",\"Value\":\"\"}]}]}");
            var type = await TestEnv.CallApi(HttpMethod.Post, org + "/Type", new { Name = "First Aid", SiteIds = new[] { s.SiteA }, Configuration = config }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST Health/Type: " + TestEnv.Show(type));
            int typeId = (int)type.Body["Data"]["Id"];
            int statusId = Prepare(s, typeId);

            // The value has the shape of an ISO date-time, but the check's Type is still "text".
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Details\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Injury\",\"Type\":\"text\",\"Value\":\"2026-03-02T08:00:00\"}]}]}");
            // The same anonymous object is sent to both POST and PUT, so both routes validate an
            // identical body.
            var request = new { OrganisationId = s.OrgId, SiteId = s.SiteA, CategoryId = typeId, HealthStatusId = statusId, HealthChecks = checks, PatientType = 1, PatientId = s.UserId, PatientName = "Set Up" };
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Request", request, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Health/Request: " + TestEnv.Show(created));
            int healthId = (int)created.Body["Data"]["HealthRequestId"];

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Request/" + healthId, request, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Health/Request: " + TestEnv.Show(changed));
        }

        // A "Workplace Injury" health request without a department, where the type's department is optional, raises an
        // incident in the organisation's "Injury" category (no route adds one, nor its UID format) and is changed still
        // without a department.
        [Fact]
        public async Task WorkplaceInjuryWithoutDepartmentIsRecordedAndChanged()
        {
            var s = OrgSetupSession.Create("Health");
            string org = "Organisations/" + s.OrgId + "/Health";
            var config = JObject.Parse("{\"Sections\":[]}");
            var type = await TestEnv.CallApi(HttpMethod.Post, org + "/Type", new { Name = "Workplace Injury", SiteIds = new[] { s.SiteA }, Configuration = config }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST Health/Type: " + TestEnv.Show(type));
            int typeId = (int)type.Body["Data"]["Id"];
            // Prepare writes DepartmentInputOptional and ProcessInputOptional for this type id.
            // The request below sends no department at all.
            int statusId = Prepare(s, typeId);
            // The UPDATE appends the incident UID format to the page_flags array. It must run
            // after Prepare, because Prepare deletes and rewrites the organisation's preferences
            // row, which would discard anything appended earlier.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO incident_management_incident_categories (category_name, organisation_id, status) VALUES ('Injury', " + s.OrgId + ", 1); "
                    + "UPDATE organisation_preferences SET page_flags = JSON_ARRAY_APPEND(page_flags, '$', JSON_EXTRACT('{\"IncidentManagementIncidentUIDFormatOptions\":{\"Attributes\":[\"IMF_SSC\",\"FiveDigitSerialNumber\"]}}', '$')) WHERE org_id = " + s.OrgId, db).ExecuteNonQuery();

            var request = new { OrganisationId = s.OrgId, SiteId = s.SiteA, CategoryId = typeId, HealthStatusId = statusId, HealthChecks = config, PatientType = 1, PatientId = s.UserId, PatientName = "Set Up" };
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Request", request, s.Token);
            // The create must succeed and also return Data.IncidentId as an integer. SelectToken
            // gives null when the field is absent, so the Type comparison fails in that case too.
            Assert.True((string)created.Body?["Status"] == "Success" && created.Body.SelectToken("$.Data.IncidentId")?.Type == JTokenType.Integer, "POST Health/Request: " + TestEnv.Show(created));
            // The PUT reuses the same request object, so the change is still made without a
            // department.
            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Request/" + (int)created.Body["Data"]["HealthRequestId"], request, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Health/Request: " + TestEnv.Show(changed));
        }

        // The organisation's health statuses (an open one is returned), its health UID format, and the type's department
        // and processes made optional, as the organisation's page flags set them.
        static int Prepare(OrgSetupSession s, int typeId)
        {
            using (var db = TestEnv.OpenDb())
            {
                // Three page-flag objects, one setting each. Both optional-input flags list only
                // this type's id.
                var flags = new JArray(
                    new JObject { ["HealthUIDFormatOptions"] = new JObject { ["Attributes"] = new JArray("HT_SSC", "FiveDigitSerialNumber"), ["Separator"] = "/" } },
                    new JObject { ["DepartmentInputOptional"] = new JArray(typeId) },
                    new JObject { ["ProcessInputOptional"] = new JArray(typeId) });
                // The DELETE clears any existing preferences row first, so the organisation ends
                // up with exactly these flags. The statements run as one batch on one connection,
                // so LAST_INSERT_ID() returns the id of the status inserted just before it.
                var cmd = new MySqlCommand("DELETE FROM organisation_preferences WHERE org_id = @org; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (@org, @flags); "
                    + "INSERT INTO health_organisation_statuses (organisation_id, name, past_tense_name, position, status) VALUES (@org, 'Open', 'Opened', 1, 1); "
                    + "SELECT LAST_INSERT_ID();", db);
                cmd.Parameters.AddWithValue("@org", s.OrgId);
                // The flags are passed as compact JSON text through a parameter.
                cmd.Parameters.AddWithValue("@flags", flags.ToString(Newtonsoft.Json.Formatting.None));
                // ExecuteScalar returns the value of the batch's final SELECT, the new status id,
                // converted to an int.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
