/*
 * Drives one organisation's ticket (incident) routes, site routes and dashboard counts over HTTP.
 * Every test starts from SetUpTickets. It creates a session with rights on Tickets and Sites, then
 * writes straight into MySQL a division and its module association, empty page flags, the user's
 * role, a current invoice and three statuses. It returns the division id and the id of the
 * position-2 status. Insert appends SELECT LAST_INSERT_ID() to a statement, so one call both
 * writes a row and returns its id. Exported files are looked up under out/site in TestEnv.Root,
 * using the FilePath each export answers with.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class IncidentsTests
    {
        // A ticket of an organisation's category (division) is raised at a site by a signed-in user with rights on
        // Tickets: it is queued as a new ticket, listed, read, resolved, printed to a PDF and deleted; one that is not
        // there answers an error.
        [Fact]
        public async Task TicketIsRaisedListedResolvedPrintedAndDeleted()
        {
            // resolvedId is the status at position 2 (Resolve). The update below moves the ticket
            // to it, and the reread compares against it.
            var (s, divisionId, resolvedId) = SetUpTickets();
            string org = "Organisations/" + s.OrgId;
            // Eight hex characters from a new Guid make the description unique, so the read-back
            // compares against this ticket's text only.
            string description = "Oil on the floor " + Guid.NewGuid().ToString("N").Substring(0, 8);

            // Latitude and Longitude are sent as decimals, and LocationId places the ticket at
            // site A.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Tickets",
                new { DivisionId = divisionId, LocationId = s.SiteA, IncidentDescription = description, Latitude = 51.5m, Longitude = -0.1m }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Tickets: " + TestEnv.Show(created));
            // The new ticket's id is read from Data.Incident.Id. The spool search, the list, the
            // reads, the update and the delete all use it.
            int id = (int)created.Body["Data"]["Incident"]["Id"];

            // The spool root comes from NSQ_SPOOL_DIR, or /tmp/nsq-spool when that variable is
            // unset. Only its notifications folder is searched, including all subfolders.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // The ticket counts as queued when any .msg file contains both the event name and the
            // ticket id as text. A file that throws an IOException while being read counts as a
            // non-match rather than aborting the search.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = File.ReadAllText(f); return t.Contains("NEW_INCIDENT") && t.Contains(id.ToString()); } catch (IOException) { return false; } });
            Assert.True(queued, "no NEW_INCIDENT event for ticket " + id + " under " + spool);

            // The list takes the organisation ids as an array, and the ticket must be among the
            // first 20 rows returned.
            var listed = await TestEnv.CallApi(HttpMethod.Post, "Incidents", new { OrgId = new[] { s.OrgId }, PageNumber = 1, PageLimit = 20 }, s.Token);
            Assert.True(listed.Body?["Data"]?["Incidents"]?.Any(i => (int)i["Id"] == id) == true, "POST Incidents: " + TestEnv.Show(listed));

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Incidents/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET ticket: " + TestEnv.Show(read));
            Assert.Equal(description, (string)read.Body["Data"]["Incident"]["IncidentDescription"]);

            // A ticket export that asks for the Description column alone writes the file.
            var csv = await TestEnv.CallApi(HttpMethod.Post, "ExportIncidents", new { OrgId = new[] { s.OrgId }, Column = new[] { "IncidentUid", "Description" } }, s.Token);
            // The ?. chain gives a null path when the answer has no Data, ExportResponse or
            // FilePath, and the assert below then fails with the answer shown.
            string csvPath = (string)csv.Body?["Data"]?["ExportResponse"]?["FilePath"];
            // The export passes only when Status is Success, a path came back and the file exists
            // on disk.
            Assert.True((string)csv.Body?["Status"] == "Success" && csvPath != null && File.Exists(Path.Combine(TestEnv.Root, "out", "site", csvPath)), "POST ExportIncidents: " + TestEnv.Show(csv));

            // Resolving is a plain PUT on the ticket with the position-2 status id and a comment.
            // The reread confirms the stored status id.
            var resolved = await TestEnv.CallApi(HttpMethod.Put, org + "/Incidents/" + id, new { IncidentStatusId = resolvedId, Comments = "Cleaned up" }, s.Token);
            Assert.True((string)resolved.Body?["Status"] == "Success", "PUT ticket: " + TestEnv.Show(resolved));
            var reread = await TestEnv.CallApi(HttpMethod.Get, org + "/Incidents/" + id, null, s.Token);
            Assert.Equal(resolvedId, (int)reread.Body["Data"]["Incident"]["IncidentStatusId"]);

            // The PDF comes from a GET on Incident/{id} with Export=true, outside the
            // organisation-scoped path, and its file must exist under out/site.
            var pdf = await TestEnv.CallApi(HttpMethod.Get, "Incident/" + id + "?Export=true", null, s.Token);
            string path = (string)pdf.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(path != null && File.Exists(Path.Combine(TestEnv.Root, "out", "site", path)), "GET Incident PDF: " + TestEnv.Show(pdf));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Incidents/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE ticket: " + TestEnv.Show(deleted));
            // After the delete, reading the same id must answer anything but Success.
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "/Incidents/" + id, null, s.Token);
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);

            // The same create without a LocationId must be refused with 400.
            var noSite = await TestEnv.CallApi(HttpMethod.Post, org + "/Tickets", new { DivisionId = divisionId, IncidentDescription = "no site" }, s.Token);
            Assert.Equal(400, noSite.Status);
        }

        // A ticket reported anonymously by a user known by a uid (no mobile number) is listed among the user's tickets
        // without the uid, as without the name and number.
        [Fact]
        public async Task AnonymousTicketIsListedWithoutTheReportersUid()
        {
            var (s, divisionId, _) = SetUpTickets();
            // The user is given a uid built from its id and no mobile number. That makes the uid
            // the only reporter detail that could still appear in the listing.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE users SET user_uid = 'EMP-" + s.UserId + "', mobile_number = NULL WHERE id = " + s.UserId, db).ExecuteNonQuery();
            // AnonymouslyReported is set on the create, and the listing below must report it back
            // as true.
            var created = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Tickets",
                new { DivisionId = divisionId, LocationId = s.SiteA, IncidentDescription = "Loose cable", AnonymouslyReported = true }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Tickets: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Incident"]["Id"];

            // This route is called with GET but is still handed a body carrying the organisation,
            // the user and paging.
            var listed = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/Users/" + s.UserId + "/AssociatedIncidents",
                new { OrgId = new[] { s.OrgId }, UserId = s.UserId, PageNumber = 1, PageLimit = 20 }, s.Token);
            // FirstOrDefault leaves ticket null when this ticket is not listed. The assert checks
            // for null before any field is read.
            var ticket = listed.Body?["Data"]?["Incidents"]?.FirstOrDefault(i => (int)i["Id"] == id);
            Assert.True(ticket != null && (bool)ticket["AnonymouslyReported"], "GET AssociatedIncidents: " + TestEnv.Show(listed));
            // The uid passes the check when it is either null or empty.
            Assert.True(string.IsNullOrEmpty((string)ticket["UserUid"]), "the anonymous reporter's uid is listed: " + ticket);
        }

        // The OSHA 300 log (with its 300A summary) of the organisation's tickets in a period, and the OSHA 301 report of
        // one ticket, come back as workbooks filled from the templates with the ticket's row.
        [Fact]
        public async Task OshaFormsAreExportedWithTheTicket()
        {
            var (s, divisionId, _) = SetUpTickets();
            // The unique description is later searched for inside each exported workbook.
            string description = "Cut on a sheet edge " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var created = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Tickets",
                new { DivisionId = divisionId, LocationId = s.SiteA, IncidentDescription = description }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Tickets: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Incident"]["Id"];

            // Today's UTC date is used as both FromDate and ToDate, so the period is the single
            // day on which the ticket was just created.
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // The loop sends the same checks to both routes: the 300 log for the period and the
            // 301 report for this ticket's id.
            foreach (string route in new[] { "Incidents/Export-OSHA300-Excel?OrganisationId=" + s.OrgId + "&FromDate=" + day + "&ToDate=" + day,
                                             "Incidents/Export-OSHA301-Excel?incidentId=" + id })
            {
                var exported = await TestEnv.CallApi(HttpMethod.Get, route, null, s.Token);
                string file = (string)exported.Body?["Data"]?["ExportResponse"]?["FilePath"];
                // The answer must name a file that ends in .xlsx.
                Assert.True(file != null && file.EndsWith(".xlsx"), "GET " + route + ": " + TestEnv.Show(exported));
                // An .xlsx file is a zip archive whose text cells are held in
                // xl/sharedStrings.xml. Finding the description in that entry shows the ticket's
                // row was written. If the entry is missing, GetEntry returns null and the test
                // fails on Open.
                using (var zip = new ZipArchive(File.OpenRead(Path.Combine(TestEnv.Root, "out", "site", file))))
                using (var reader = new StreamReader(zip.GetEntry("xl/sharedStrings.xml").Open()))
                    Assert.Contains(description, reader.ReadToEnd());
            }
        }

        // The dashboard's ticket counts over several sites (tickets raised at two sites): each site of the request with
        // its tickets raised, open and closed, and the share closed over all of them.
        [Fact]
        public async Task MultiSiteCountsCountEachSitesTickets()
        {
            var (s, divisionId, _) = SetUpTickets();
            // Three tickets are written directly, two at site A and one at site B. Each takes the
            // organisation's position-1 status, Open, through the INSERT ... SELECT.
            using (var db = TestEnv.OpenDb())
                foreach (int site in new[] { s.SiteA, s.SiteA, s.SiteB })
                    Insert(db, "INSERT INTO incidents (organisation_id, division_id, location_id, incident_description, incident_status_id, user_id, created, status) SELECT "
                        + s.OrgId + ", " + divisionId + ", " + site + ", 'Blocked exit', id, " + s.UserId + ", UTC_TIMESTAMP(), 1 FROM incident_statuses WHERE organisation_id = " + s.OrgId + " AND position = 1");
            // Counts over both sites. The totals expected below are 3 in all, 2 raised at site A
            // and 1 open at site B.
            var counts = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Incidents/Counts", new { SiteIds = new[] { s.SiteA, s.SiteB } }, s.Token);
            var sites = counts.Body?["Data"]?["Sites"];
            Assert.True(sites != null && (int)counts.Body["Data"]["TotalAlertsAggregated"] == 3, "POST Incidents/Counts: " + TestEnv.Show(counts));
            Assert.Equal(2, (int)sites.Single(x => (int)x["SiteId"] == s.SiteA)["Counts"]["TotalAlert"]);
            Assert.Equal(1, (int)sites.Single(x => (int)x["SiteId"] == s.SiteB)["Counts"]["OpenAlert"]);
            // A period sent in UTC (its dates end in Z) is read in the organisation's zone, not refused.
            var dated = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Incidents/Counts", new { SiteIds = new[] { s.SiteA, s.SiteB }, FromDate = DateTime.UtcNow.AddDays(-1), ToDate = DateTime.UtcNow.AddDays(1) }, s.Token);
            // The window from one day before now to one day after holds all three tickets, so the
            // total is still 3.
            Assert.True((int?)dated.Body?["Data"]?["TotalAlertsAggregated"] == 3, "POST Incidents/Counts with a period: " + TestEnv.Show(dated));
            // The single-site route nests its counts one level deeper, under Data.Data, and site A
            // has two tickets.
            var siteA = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Incidents/Site/" + s.SiteA + "/Counts", null, s.Token);
            Assert.True((int?)siteA.Body?["Data"]?["Data"]?["TotalAlert"] == 2, "GET Incidents/Site/{siteId}/Counts: " + TestEnv.Show(siteA));

            // With the organisation's safety alert V2 flag on, the sites' safety alerts are counted instead (one closed).
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE organisation_preferences SET page_flags = CONCAT('[{\"mimetoModuleId\":', IFNULL((SELECT MIN(id) FROM mimeto_modules WHERE name = 'Dashboard'), 0), ',\"EnableSafetyAlertV2\":true}]') WHERE org_id = " + s.OrgId + "; INSERT INTO safety_alerts (organisation_id, site_id, alert_state, created_on, status) VALUES ("
                    + s.OrgId + ", " + s.SiteA + ", 'Open', UTC_TIMESTAMP(), 1), (" + s.OrgId + ", " + s.SiteB + ", 'Open', UTC_TIMESTAMP(), 1), (" + s.OrgId + ", " + s.SiteB + ", 'Closed', UTC_TIMESTAMP(), 1)", db).ExecuteNonQuery();
            // The same request now counts the three safety alerts inserted above (one open at A,
            // one open and one closed at B) instead of the tickets. The total stays 3 either way,
            // so only site B's closed count of 1 shows which source was counted.
            var alerts = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Incidents/Counts", new { SiteIds = new[] { s.SiteA, s.SiteB } }, s.Token);
            Assert.True((int?)alerts.Body?["Data"]?["TotalAlertsAggregated"] == 3, "POST Incidents/Counts (safety alerts): " + TestEnv.Show(alerts));
            Assert.Equal(1, (int)alerts.Body["Data"]["Sites"].Single(x => (int)x["SiteId"] == s.SiteB)["Counts"]["ClosedAlert"]);
        }

        // A site is created (with its QR codes), read, printed to its QR code PDF, exported and deleted.
        [Fact]
        public async Task SiteIsCreatedPrintedExportedAndDeleted()
        {
            // This test needs only the session, not the division or the status ids.
            var (s, _, _) = SetUpTickets();
            string sites = "Organisations/" + s.OrgId + "/IncidentLocations";
            string name = "Yard " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The site goes as a multipart form whose JSON sits in a part named Request. It is
            // passed as a factory, so every call to it builds fresh content.
            Func<HttpContent> form = () => new MultipartFormDataContent { { new StringContent("{\"LocationName\":\"" + name + "\",\"Address\":\"1 Dock Rd\",\"Latitude\":51.5,\"Longitude\":-0.1}"), "Request" } };
            var created = await TestEnv.CallApi(HttpMethod.Post, sites, form, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST IncidentLocations: " + TestEnv.Show(created));
            // The new site's id is read from Data.Id, and the read, the QR code PDF and the delete
            // all use it.
            int id = (int)created.Body["Data"]["Id"];

            var read = await TestEnv.CallApi(HttpMethod.Get, sites + "/" + id, null, s.Token);
            Assert.Equal(name, (string)read.Body?["Data"]?["Location"]?["LocationName"]);
            var pdf = await TestEnv.CallApi(HttpMethod.Get, sites + "/" + id + "/QrcodeFile", null, s.Token);
            // When FilePath is missing, ?? "none" makes the path out/site/none, which does not
            // exist, so File.Exists fails with the answer shown.
            string pdfFile = Path.Combine(TestEnv.Root, "out", "site", (string)pdf.Body?["Data"]?["ExportResponse"]?["FilePath"] ?? "none");
            // The file must exist and begin with the "%PDF" header.
            Assert.True(File.Exists(pdfFile) && File.ReadAllText(pdfFile).StartsWith("%PDF"), "QrcodeFile: " + TestEnv.Show(pdf));
            // The sites export is a separate route, and its file must contain the new site's name.
            var export = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Sites/Export", new { Column = new[] { "SiteId", "LocationName" } }, s.Token);
            string csv = Path.Combine(TestEnv.Root, "out", "site", (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"] ?? "none");
            Assert.True(File.Exists(csv) && File.ReadAllText(csv).Contains(name), "Sites/Export: " + TestEnv.Show(export));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, sites + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE IncidentLocations: " + TestEnv.Show(deleted));
        }

        // A paying organisation with a ticket category (division) open at every site, the Open/Resolve/Close statuses, and
        // the signed-in user as its owner (a ticket is deleted by its organisation's owner).
        static (OrgSetupSession Session, int DivisionId, int ResolvedId) SetUpTickets()
        {
            // The session has rights on both Tickets and Sites; the site test needs the second.
            var s = OrgSetupSession.Create("Tickets", "Sites");
            int divisionId, resolvedId;
            using (var db = TestEnv.OpenDb())
            {
                // The division's id becomes the DivisionId of every ticket created in these tests.
                divisionId = Insert(db, "INSERT INTO organisation_divisions (division_name, organisation_id, status) VALUES ('Spills', " + s.OrgId + ", 1)");
                // The module id comes from the mimeto_modules row named Tickets, and the division
                // id is stored as the module type. Insert's return value is not used here.
                Insert(db, "INSERT INTO site_module_association (organisation_id, site_id, module_id, module_type_id, status) SELECT " + s.OrgId +
                    ", -1, id, " + divisionId + ", 1 FROM mimeto_modules WHERE name = 'Tickets' LIMIT 1");
                // The organisation starts with an empty flag list. The counts test later
                // overwrites it to turn on the safety alert flag.
                Insert(db, "DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId + ", '[]')");
                // The user's membership row in this organisation gets role 2 and status 1, without
                // going through any route.
                new MySqlCommand("UPDATE user_organisation SET role_id = 2, status = 1 WHERE user_id = " + s.UserId + " AND organisation_id = " + s.OrgId, db).ExecuteNonQuery();
                // The invoice runs from the day before the current UTC date to 30 days after it,
                // so the organisation has a billing period that covers today.
                Insert(db, "INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)");
                // Three statuses at positions 1 to 3. The counts test finds the Open status by
                // position 1, and only the position-2 id is returned.
                Insert(db, "INSERT INTO incident_statuses (name, past_tense_name, position, organisation_id, status) VALUES ('Open', 'Opened', 1, " + s.OrgId + ", 1)");
                resolvedId = Insert(db, "INSERT INTO incident_statuses (name, past_tense_name, position, organisation_id, status) VALUES ('Resolve', 'Resolved', 2, " + s.OrgId + ", 1)");
                Insert(db, "INSERT INTO incident_statuses (name, past_tense_name, position, organisation_id, status) VALUES ('Close', 'Closed', 3, " + s.OrgId + ", 1)");
            }
            return (s, divisionId, resolvedId);
        }

        static int Insert(MySqlConnection db, string sql)
        {
            // The SELECT runs on the same connection right after the statement, so it returns the
            // id of that connection's last insert. If the statement inserts no row, the value
            // comes from an earlier insert.
            return Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
        }

        // A ticket's owner resolves it through its resolve route (PUT Incidents/{id}/Resolve): the ticket takes the status.
        [Fact]
        public async Task TicketIsResolvedThroughItsResolveRoute()
        {
            // Each test creates its own organisation, so the ticket below starts as the only one
            // there.
            var (s, divisionId, resolvedId) = SetUpTickets();
            string org = "Organisations/" + s.OrgId;
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Tickets", new { DivisionId = divisionId, LocationId = s.SiteA, IncidentDescription = "Leaking valve" }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Tickets: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Incident"]["Id"];

            // The resolve route receives the Resolve status id, an IncidentStatus value and a
            // comment. The reread checks that only the status id was stored.
            var resolved = await TestEnv.CallApi(HttpMethod.Put, org + "/Incidents/" + id + "/Resolve", new { IncidentStatusId = resolvedId, IncidentStatus = 2, Comments = "Valve replaced" }, s.Token);
            Assert.True((string)resolved.Body?["Status"] == "Success", "PUT Incidents/{id}/Resolve: " + TestEnv.Show(resolved));
            var reread = await TestEnv.CallApi(HttpMethod.Get, org + "/Incidents/" + id, null, s.Token);
            Assert.Equal(resolvedId, (int)reread.Body["Data"]["Incident"]["IncidentStatusId"]);
        }
    }
}
