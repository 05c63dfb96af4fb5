using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class UsersControllerTests
    {
        /// <summary>
        /// The owner of a paying organisation (an invoice running today, its preferences; no organisation settings, which
        /// are optional) lists its users while of no company, adds a contractor company (POST Contractors: no company
        /// type) and a user of it with a site and an access-control role, who is mailed by the sender (004); the user is
        /// listed, read, changed, updated and updated as a portal user without a site list (keeping its site), gets a QR code
        /// PDF, is deleted and then no longer found; a user without a site list is added; a user without a company is
        /// refused; a users CSV whose quoted address holds a comma is imported (the package allows web portal users).
        /// </summary>
        [Fact]
        public async Task UserIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Users", "Companies");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO packages (name) VALUES ('Users " + s.OrgId + "'); SET @p = LAST_INSERT_ID(); " +
                                 "INSERT INTO package_features (package_id, feature_id, feature_threshold, enabled) VALUES (@p, 2, '10', 1); " +
                                 "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", @p, UTC_DATE() - INTERVAL 30 DAY, UTC_DATE() + INTERVAL 335 DAY, 1); " +
                                 "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId + "; " +
                                 "DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, preferences, page_flags) VALUES (" + s.OrgId + ", '[]', '[]')", db).ExecuteNonQuery();
            var owners = await TestEnv.CallApi(HttpMethod.Post, "Users", new { OrgId = new[] { s.OrgId }, PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)owners.Body?["Status"] == "Success", "POST Users by the owner, of no company: " + TestEnv.Show(owners));
            var company = await ContractorsTests.SendForm(HttpMethod.Post, "Organisations/" + s.OrgId + "/Contractors", new { CompanyName = "Hand Ltd", CompanyShortCode = "HL", IsActive = 1, SiteIds = new[] { s.SiteA } }, null, s.Token);
            int companyId = (int)company.Body["Data"]["Contractor"]["Id"];
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string mobile = "77009" + new Random().Next(10000, 99999);
            int id;
            Func<string, object> user = first => new
            {
                FirstName = first, LastName = "Hand " + tag, Email = "lee." + tag + "@example.test", CountryCode = "+44", MobileNumber = mobile,
                RoleIds = new[] { 2, 3 }, MimetoRoleId = new[] { s.RoleId }, CompanyId = companyId, IncidentSitesArray = new[] { s.SiteA },
                ResponsibleDivisionsArray = new object[0], IsActive = true
            };

            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                var created = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AddAllUserTypes", user("Lee"), s.Token);
                Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST AddAllUserTypes: " + TestEnv.Show(created));
                id = (int)created.Body["Data"]["User"]["Id"];
                Func<bool> mailed = () => TestEnv.StandInRequests().Any(r => ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                    ((string)r["body"] ?? "").Contains("lee." + tag + "@example.test"));
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && !mailed();) await Task.Delay(500);
                Assert.True(mailed(), "no gateway mail to the added user; sender output:\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }

            var listed = await TestEnv.CallApi(HttpMethod.Get, "PortalUsers?OrgId=" + s.OrgId + "&LocationId=" + s.SiteA + "&PageNumber=1&PageLimit=20", null, s.Token);
            Assert.Contains(listed.Body.SelectTokens("$.Data.Users[*].Id"), x => (int)x == id);

            var changed = await TestEnv.CallApi(HttpMethod.Put, "Organisations/" + s.OrgId + "/AddAllUserTypes/" + id, user("Leo"), s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT AddAllUserTypes: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Users/" + id, null, s.Token);
            Assert.True((string)read.Body.SelectToken("$.Data.UserOrganisation.FirstName") == "Leo", "GET Users/{userId}: " + TestEnv.Show(read));
            // An update (PUT AddAllUserTypes) and a portal-user update that leave the site list out keep the user's site.
            var siteless = Newtonsoft.Json.Linq.JObject.FromObject(user("Leo"));
            siteless.Remove("IncidentSitesArray");
            var changedSiteless = await TestEnv.CallApi(HttpMethod.Put, "Organisations/" + s.OrgId + "/AddAllUserTypes/" + id, siteless, s.Token);
            Assert.True((string)changedSiteless.Body?["Status"] == "Success", "PUT AddAllUserTypes without IncidentSitesArray: " + TestEnv.Show(changedSiteless));
            var kept = await TestEnv.CallApi(HttpMethod.Put, "Organisations/" + s.OrgId + "/PortalUsers/" + id,
                new { FirstName = "Leo", LastName = "Hand " + tag, Email = "lee." + tag + "@example.test", CountryCode = "+44", MobileNumber = mobile }, s.Token);
            Assert.True((string)kept.Body?["Status"] == "Success", "PUT PortalUsers without IncidentSites: " + TestEnv.Show(kept));
            var sites = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Users/" + id + "/incidentsites", null, s.Token);
            Assert.True(sites.Body?.SelectTokens("$.Data..Id").Any(x => (int)x == s.SiteA) == true, "GET incidentsites after PUT PortalUsers: " + TestEnv.Show(sites));

            var qr = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/User/" + id + "/QrcodeFile", null, s.Token);
            string file = (string)qr.Body.SelectToken("$.Data.ExportResponse.FilePath");
            Assert.True(file != null, "GET QrcodeFile: " + TestEnv.Show(qr));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(TestEnv.Root, "out", "site", file.Replace('\\', '/'))));

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "AllUserTypes/" + id + "?OrgId=" + s.OrgId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE AllUserTypes: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/Users/" + id, null, s.Token);
            Assert.True(gone.Status == 404, "GET a deleted user: " + TestEnv.Show(gone));

            var createdSiteless = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AddAllUserTypes", new { FirstName = "Kim", LastName = "Hand " + tag, Email = "kim." + tag + "@example.test",
                CountryCode = "+44", MobileNumber = "77007" + new Random().Next(10000, 99999), RoleIds = new[] { 2 }, MimetoRoleId = new[] { s.RoleId }, CompanyId = companyId, ResponsibleDivisionsArray = new object[0], IsActive = true }, s.Token);
            Assert.True((string)createdSiteless.Body?["Status"] == "Success", "POST AddAllUserTypes without IncidentSitesArray: " + TestEnv.Show(createdSiteless));
            var companyless = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AddAllUserTypes",
                new { FirstName = "Ann", LastName = "Other", Email = "ann." + tag + "@example.test", RoleIds = new[] { 2 } }, s.Token);
            Assert.True((string)companyless.Body.SelectToken("$.Data.error") == "Company Id is required", "POST AddAllUserTypes without a company: " + TestEnv.Show(companyless));

            // A users CSV (twelve instruction lines, then the header) whose quoted address holds a comma imports it whole.
            string csv = string.Concat(Enumerable.Repeat("Instructions\n", 12)) + "First Name,Last Name,Email ID,Country Code,Company Name,Address,Mobile number,User Type\n" +
                "Dee,Dock " + tag + ",dee." + tag + "@example.test,+44,Hand Ltd,\"1 Dock Road, Leeds\",77006" + new Random().Next(10000, 99999) + ",Employee\n";
            var imported = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/ImportUsers",
                (Func<HttpContent>)(() => new MultipartFormDataContent { { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(csv)), "file", "users.csv" } }), s.Token);
            Assert.True((string)imported.Body?["Status"] == "Success" && imported.Body.SelectToken("$.Data.UserIds")?.Count() == 1, "POST ImportUsers: " + TestEnv.Show(imported));
            using (var db = TestEnv.OpenDb())
                Assert.Equal("1 Dock Road, Leeds", (string)new MySqlCommand("SELECT address FROM users WHERE id = " + (int)imported.Body["Data"]["UserIds"][0], db).ExecuteScalar());

            // The owner, an owner of a second organisation too (no route adds a signed-up user to another one), lists the users of both at once.
            var s2 = OrgSetupSession.Create("Users");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO user_organisation (user_id, organisation_id, role_id, status, is_active, verification_status) VALUES (" + s.UserId + ", " + s2.OrgId + ", 2, 1, 1, 1)", db).ExecuteNonQuery();
            var both = await TestEnv.CallApi(HttpMethod.Post, "Users", new { OrgId = new[] { s.OrgId, s2.OrgId }, PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)both.Body?["Status"] == "Success", "POST Users of two organisations: " + TestEnv.Show(both));
        }

        /// <summary>
        /// Two app users added by the owner of a paying organisation (POST AddAppUser, each on a site) are active members:
        /// the organisation's stats over its two sites count them (GET OrganisationStats).
        /// </summary>
        [Fact]
        public async Task AppUsersAreCountedInOrganisationStats()
        {
            var s = OrgSetupSession.Create("Users", "Dashboard");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1); " +
                                 "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId, db).ExecuteNonQuery();
            foreach (int site in new[] { s.SiteA, s.SiteB })
            {
                var added = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AddAppUser", new
                {
                    DisplayName = "Field " + site, CountryCode = "+44", MobileNumber = "77008" + new Random().Next(10000, 99999), IncidentSitesArray = new[] { site }, IncidentSites = new object[0]
                }, s.Token);
                Assert.True(added.Status == 200 && (string)added.Body["Status"] == "Success", "POST AddAppUser: " + TestEnv.Show(added));
            }
            var stats = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/OrganisationStats?IncidentLocationId=" + s.SiteA + "&IncidentLocationId=" + s.SiteB +
                "&FromDate=" + DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd") + "&ToDate=" + DateTime.UtcNow.ToString("yyyy-MM-dd"), null, s.Token);
            Assert.True((int?)stats.Body?.SelectToken("$.Data.OrgStats[0].AppUsers") == 2, "GET OrganisationStats: " + TestEnv.Show(stats));
        }

        /// <summary>
        /// The owner of a paying organisation lists its users for a drop-down (GET Organisation/{orgId}/Users/DropDown): he
        /// is listed, and left out once his Admin role is excluded (ExcludedRoleId) with no role list asked for.
        /// </summary>
        [Fact]
        public async Task DropDownLeavesOutUsersOfAnExcludedRole()
        {
            var s = OrgSetupSession.Create("Users");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1); " +
                                 "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId, db).ExecuteNonQuery();
            string dropDown = "Organisation/" + s.OrgId + "/Users/DropDown";
            var all = await TestEnv.CallApi(HttpMethod.Get, dropDown, null, s.Token);
            Assert.True(all.Body?.SelectTokens("$.Data[*].Id").Any(x => (int)x == s.UserId) == true, "GET Users/DropDown: " + TestEnv.Show(all));
            var excluded = await TestEnv.CallApi(HttpMethod.Get, dropDown + "?ExcludedRoleId=" + s.RoleId, null, s.Token);
            Assert.True((string)excluded.Body?["Status"] == "Success" && !excluded.Body.SelectTokens("$.Data[*].Id").Any(x => (int)x == s.UserId),
                "GET Users/DropDown?ExcludedRoleId: " + TestEnv.Show(excluded));
        }
    }
}
