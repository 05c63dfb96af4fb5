using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class OrganisationsTests
    {
        // The organisation of a signed-in user with rights on Organisations is read, renamed and given an address
        // (geocoded by the maps stand-in) through the dashboard update and read again; its severities, statistics and the module privileges of the user's role are listed;
        // a privileges request naming no role is refused; the organisation is then deleted and reads as none.
        [Fact]
        public async Task OrganisationIsReadChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Organisations", "Projects");
            string org = "Organisations/" + s.OrgId;

            var read = await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET " + org + ": " + TestEnv.Show(read));

            var renamed = await TestEnv.CallApi(HttpMethod.Put, "Dashboard/UpdateOrganisation/" + s.OrgId, new { Id = s.OrgId, OrganisationName = "Harbour Works " + s.OrgId, Address = "51.5074,-0.1278" }, s.Token);
            Assert.True((string)renamed.Body?["Status"] == "Success", "PUT Dashboard/UpdateOrganisation: " + TestEnv.Show(renamed));
            read = await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token);
            Assert.Equal("Harbour Works " + s.OrgId, (string)read.Body["Data"]["Organisation"]["OrganisationName"]);
            Assert.Equal("51.5074,-0.1278", (string)read.Body["Data"]["Organisation"]["Address"]);

            var severities = await TestEnv.CallApi(HttpMethod.Get, org + "/Severities", null, s.Token);
            Assert.True((string)severities.Body?["Status"] == "Success", "GET Severities: " + TestEnv.Show(severities));
            var stats = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/DivisionStats", null, s.Token);
            Assert.True(stats.Body?["Data"]?["DivisionStats"] != null, "GET DivisionStats: " + TestEnv.Show(stats));

            var privileges = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/ModulePermissions?roleIds=" + s.RoleId, null, s.Token);
            Assert.True((string)privileges.Body?["Status"] == "Success", "GET ModulePermissions: " + TestEnv.Show(privileges));
            Assert.Contains(privileges.Body["Data"]["Privileges"], p => (string)p["MimetoModuleName"] == "Projects" && (int)p["Create"] == 2);
            var noRoles = await TestEnv.CallApi(HttpMethod.Get, "Organisation/" + s.OrgId + "/ModulePermissions", null, s.Token);
            Assert.Equal(400, noRoles.Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE " + org + ": " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token);
            Assert.True(gone.Body?["Data"]?["Organisation"] == null, "GET " + org + " after the delete: " + TestEnv.Show(gone));
        }

        // Switching Tickets and MOC on through the dashboard update gives the organisation their record-number formats
        // (page flags) and their default statuses, as the module's first record needs them.
        [Fact]
        public async Task SwitchingModulesOnGivesTheirNumberFormatsAndStatuses()
        {
            var s = OrgSetupSession.Create("Organisations", "Tickets", "MOC");
            string org = "Organisations/" + s.OrgId;
            var modules = new[] { "Tickets", "MOC" }.Select(name =>
            {
                using (var db = TestEnv.OpenDb())
                    return new { Id = System.Convert.ToInt32(new MySqlCommand("SELECT id FROM mimeto_modules WHERE name = '" + name + "' LIMIT 1", db).ExecuteScalar()), ModuleName = name, IsVisible = 1 };
            }).ToArray();
            var switched = await TestEnv.CallApi(HttpMethod.Put, "Dashboard/UpdateOrganisation/" + s.OrgId, new { Id = s.OrgId, OrganisationName = "Switch " + s.OrgId, Modules = modules }, s.Token);
            Assert.True((string)switched.Body?["Status"] == "Success", "PUT Dashboard/UpdateOrganisation: " + TestEnv.Show(switched));

            var flags = (await TestEnv.CallApi(HttpMethod.Get, org, null, s.Token)).Body?["Data"]?["Organisation"]?["PageFlagsJson"];
            Assert.True(flags?.SelectToken("$[?(@.mimetoModuleId == " + modules[0].Id + ")].TicketUIDFormatOptions.Attributes") != null
                && flags.SelectToken("$[?(@.mimetoModuleId == " + modules[1].Id + ")].MocUIDFormatOptions.Attributes") != null, "page flags: " + flags);
            var statuses = await TestEnv.CallApi(HttpMethod.Get, org + "/ManagementOfChange/Statuses", null, s.Token);
            Assert.Equal(new[] { "Draft", "Submit", "PartiallyApprove", "Clarify", "Approve", "Cancel" }, statuses.Body?["Data"]?["MocStatuses"]?.Select(x => (string)x["Name"]));
        }

        // The owner's membership (Admin, a field-staff-side role) lists the organisation with fieldStaff=true and not
        // with fieldStaff=false, which asks for the subscriber memberships as no flag does.
        [Fact]
        public async Task FieldStaffFalseListsNoFieldStaffSideMembership()
        {
            var s = OrgSetupSession.Create("Organisations");
            foreach (bool fieldStaff in new[] { true, false })
            {
                var orgs = await TestEnv.CallApi(HttpMethod.Get, "Users/" + s.UserId + "/Organisations?fieldStaff=" + fieldStaff, null, s.Token);
                Assert.True((string)orgs.Body?["Status"] == "Success", "GET Users/{Id}/Organisations: " + TestEnv.Show(orgs));
                Assert.Equal(fieldStaff, orgs.Body["Data"]["UserOrganisations"].Any(o => (int)o["OrganisationId"] == s.OrgId));
            }
        }
    }
}
