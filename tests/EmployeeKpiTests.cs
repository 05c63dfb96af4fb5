/*
 * Integration tests cover the KPI module end to end. Rows that the API reads (site links,
 * invoices, lookups, organisation preferences) are written straight into MySQL. The HTTP endpoints
 * then create, list, read, rate, update and export KPI masters. Side effects are also checked
 * outside the API, by scanning the notification spool directory for a queued message and by
 * fetching exported workbooks as bytes. The second test walks the binary workbook's record stream
 * by hand to read its merged-cell ranges, then checks that each range is real and disjoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class EmployeeKpiTests
    {
        // A paying customer's signed-in user with KPI rights sets up an employee KPI master for a site and role of theirs:
        // it is listed and read back with its lines, the user gets a KPI row per line, a manual value is rated against the
        // expected number, the master is renamed with a new target (the organisation asks for update notifications: the
        // event is queued with the master's uid), and the KPI summary exports to a workbook. An unknown
        // master and a manual entry without values answer their errors.
        [Fact]
        public async Task EmployeeKpiMasterIsCreatedListedChangedAndExported()
        {
            var s = OrgSetupSession.Create("KPI");
            // A random six-character tag makes the lookup descriptions and the master name unique
            // per run, so the list, read and workbook searches cannot match another run's rows.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            int incidents, attendance;
            using (var db = TestEnv.OpenDb())
            {
                new MySqlCommand("INSERT INTO incident_sites (incident_location_id, user_id) VALUES (" + s.SiteA + ", " + s.UserId + ")", db).ExecuteNonQuery();
                // The invoice runs from yesterday to 30 days ahead, so it is current on the day of
                // the run.
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId
                    + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
                // One command is run twice, with its parameters changed in between; each
                // ExecuteScalar returns the id of the lookup it has just inserted.
                var lookup = new MySqlCommand("INSERT INTO user_kpi_master_lookup (description, unit, status) VALUES (@d, @u, 1); SELECT LAST_INSERT_ID();", db);
                lookup.Parameters.AddWithValue("@d", "Incidents reported " + tag);
                lookup.Parameters.AddWithValue("@u", "Number");
                incidents = Convert.ToInt32(lookup.ExecuteScalar());
                lookup.Parameters["@d"].Value = "Training attendance " + tag;
                lookup.Parameters["@u"].Value = "Percentage";
                attendance = Convert.ToInt32(lookup.ExecuteScalar());
                // Deleting first leaves exactly one preferences row. page_flags is built from the
                // KPI module id; for example, id 7 gives
                // [{"mimetoModuleId":7,"SendNotificationOnUpdate":true}].
                new MySqlCommand("DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) SELECT " + s.OrgId
                    + ", CONCAT('[{\"mimetoModuleId\":', id, ',\"SendNotificationOnUpdate\":true}]') FROM mimeto_modules WHERE name = 'KPI' LIMIT 1", db).ExecuteNonQuery();
            }
            string kpi = "Organisation/" + s.OrgId + "/KPI/";

            var created = await TestEnv.CallApi(HttpMethod.Post, kpi + "EmployeeMaster", new
            {
                KpiMasterName = "Safety " + tag,
                StartDate = "2026-01-01",
                EndDate = "2026-12-31",
                ExpectedNumbers = new[] { new { UserKpiMasterLookupId = incidents, ExpectedNumber = 10 }, new { UserKpiMasterLookupId = attendance, ExpectedNumber = 90 } },
                SiteIds = new[] { s.SiteA },
                RoleIds = new[] { s.RoleId },
            }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST EmployeeMaster: " + TestEnv.Show(created));
            int masterId = (int)created.Body["Data"]["MasterId"];

            var list = await TestEnv.CallApi(HttpMethod.Post, kpi + "EmployeeMaster/List", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            // Single throws if the master is missing or listed twice, so the row read here belongs
            // to this master alone.
            var row = list.Body?["Data"]?["Data"]?.Single(m => (int)m["Id"] == masterId);
            Assert.Equal("Safety " + tag, (string)row["KpiMasterName"]);

            var read = await TestEnv.CallApi(HttpMethod.Get, kpi + "EmployeeMaster/" + masterId, null, s.Token);
            // The Config lines come back in the order they were sent: 10, then 90.
            Assert.Equal(new[] { 10, 90 }, read.Body["Data"]["Config"].Select(c => (int)c["ExpectedNumber"]).ToArray());
            Assert.Equal(s.RoleId, (int)read.Body["Data"]["Roles"].Single()["RoleId"]);

            // The entry records 5 achieved on the incidents line only, for the signed-in user.
            var manual = await TestEnv.CallApi(HttpMethod.Put, "Organisation/" + s.OrgId + "/EmployeeKpi/ManualLookup",
                new[] { new { KpiMasterId = masterId, LookupUpId = incidents, UserId = s.UserId, AchievedNumber = 5 } }, s.Token);
            Assert.True((string)manual.Body?["Status"] == "Success", "PUT ManualLookup: " + TestEnv.Show(manual));
            var mine = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/Users/" + s.UserId + "/Kpis?kpiMasterId=" + masterId, null, s.Token);
            var rated = mine.Body["Data"]["UserKpisList"].Single(k => (int)k["LookupId"] == incidents);
            // Five achieved against an expected ten must come back as a rating of 2.5.
            Assert.Equal(2.5m, (decimal)rated["Rating"]);

            // The update sends only the incidents line, with a new target of 12, and no sites or
            // roles. The read below shows that the attendance line is gone.
            var changed = await TestEnv.CallApi(HttpMethod.Put, kpi + "EmployeeMaster/" + masterId, new
            {
                KpiMasterName = "Safety " + tag + " (rev)",
                StartDate = "2026-01-01",
                EndDate = "2026-12-31",
                ExpectedNumbers = new[] { new { UserKpiMasterLookupId = incidents, ExpectedNumber = 12 } },
            }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT EmployeeMaster: " + TestEnv.Show(changed));
            read = await TestEnv.CallApi(HttpMethod.Get, kpi + "EmployeeMaster/" + masterId, null, s.Token);
            Assert.Equal("Safety " + tag + " (rev)", (string)read.Body["Data"]["KpiMasterName"]);
            Assert.Equal(12, (int)read.Body["Data"]["Config"].Single()["ExpectedNumber"]);
            string uid = (string)read.Body["Data"]["MasterUid"];
            // The spool root comes from NSQ_SPOOL_DIR, defaulting to /tmp/nsq-spool. Messages are
            // .msg files anywhere under its notifications folder.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // A file that throws IOException on reading, such as one still being written, is
            // skipped instead of failing the scan. The uid is matched together with its quotes, so
            // it is found only as a whole JSON string.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { var t = File.ReadAllText(f); return t.Contains("NOTIFICATION_FOR_KPI_MASTER_UPDATED") && t.Contains("\"" + uid + "\""); } catch (IOException) { return false; } });
            Assert.True(queued, "no NOTIFICATION_FOR_KPI_MASTER_UPDATED event for " + uid + " under " + spool);

            var export = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/EmployeeKPI/Summary/Export", new { KpiMasterId = masterId }, s.Token);
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "Export: " + TestEnv.Show(export));
            // The exported workbook is downloaded through the same HTTP client used for the API
            // calls.
            byte[] workbook = await TestEnv.Api.GetByteArrayAsync(file);
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, workbook.Take(4).ToArray());
            // The whole file is decoded both as UTF-16 and as ASCII, so the description is found
            // whichever of the two encodings the workbook stored it in.
            Assert.Contains("Incidents reported " + tag, Encoding.Unicode.GetString(workbook) + Encoding.ASCII.GetString(workbook));

            // An id 100000 past the new master is taken as unknown.
            Assert.Equal("User Kpi Master Record Not Found", (string)(await TestEnv.CallApi(HttpMethod.Get, kpi + "EmployeeMaster/" + (masterId + 100000), null, s.Token)).Body["Message"]);
            // An empty array posts no manual values at all.
            Assert.Equal("Invalid KPI payload.", (string)(await TestEnv.CallApi(HttpMethod.Put, "Organisation/" + s.OrgId + "/EmployeeKpi/ManualLookup", new object[0], s.Token)).Body["Message"]);
        }

        // A site's daily KPI report of one week (seven day columns and the total) exports to a workbook whose merged
        // header cells (its MERGEDCELLS records, 0x00E5: first and last row, first and last column) each span more than one
        // cell and overlap no other.
        [Fact]
        public async Task DailySiteKpiReportOfAWeekExportsWithoutOverlappingMerges()
        {
            var s = OrgSetupSession.Create("KPI");
            int lookup;
            using (var db = TestEnv.OpenDb())
            {
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId
                    + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
                // The lookup row, marked Daily and computed, is the only line of the plant master
                // created next.
                lookup = Convert.ToInt32(new MySqlCommand("INSERT INTO plant_kpi_master_lookup (description, frequency, is_computed, status) VALUES ('Near misses', 'Daily', 1, 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            }
            string kpi = "Organisation/" + s.OrgId + "/KPI/";
            var master = await TestEnv.CallApi(HttpMethod.Post, kpi + "PlantMaster", new { KpiMasterName = "Plant", StartDate = "2026-01-01", EndDate = "2026-12-31",
                ExpectedNumbers = new[] { new { PlantKpiMasterLookupId = lookup, ExpectedNumber = 1 } }, SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)master.Body?["Status"] == "Success", "POST PlantMaster: " + TestEnv.Show(master));

            // 2026-03-02 to 2026-03-08 inclusive is seven days, which gives the seven day columns
            // plus a total.
            var export = await TestEnv.CallApi(HttpMethod.Post, kpi + "DailySiteKpi/Export", new { SiteId = s.SiteA, KpiLookupIds = new[] { lookup }, FromDate = "2026-03-02", ToDate = "2026-03-08" }, s.Token);
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "Export: " + TestEnv.Show(export));
            byte[] xls = await TestEnv.Api.GetByteArrayAsync(file);
            var merges = new System.Collections.Generic.List<int[]>();
            // The scan starts at offset 512 and finds the first position whose bytes match the
            // fixed values at offsets 0, 1, 2 and 5. First throws if there is no match, and the
            // range ends 9 bytes before the end of the file, so those reads stay inside the array.
            // From that position the loop steps record by record: each record is a 2-byte type and
            // a 2-byte length, followed by that many bytes. The loop stops when a header or body
            // would run past the end.
            for (int at = Enumerable.Range(512, xls.Length - 520).First(i => xls[i] == 9 && xls[i + 1] == 8 && xls[i + 2] == 16 && xls[i + 5] == 6), len;
                 at + 4 <= xls.Length && at + 4 + (len = BitConverter.ToUInt16(xls, at + 2)) <= xls.Length; at += 4 + len)
                for (int k = 0; BitConverter.ToUInt16(xls, at) == 0xE5 && k < (len - 2) / 8; k++)
                    merges.Add(Enumerable.Range(0, 4).Select(j => (int)BitConverter.ToUInt16(xls, at + 6 + k * 8 + j * 2)).ToArray());
            Assert.NotEmpty(merges);
            // A merge passes when its row count times its column count is more than one, and when
            // the only range it intersects on both axes is itself, so the count equals one. For
            // example, row 0 to 0 with columns 0 to 7 gives 1 × 8 = 8.
            Assert.All(merges, m => Assert.True((m[1] - m[0] + 1) * (m[3] - m[2] + 1) > 1
                && merges.Count(o => o[0] <= m[1] && m[0] <= o[1] && o[2] <= m[3] && m[2] <= o[3]) == 1, "merge " + string.Join(",", m)));
        }
    }
}
