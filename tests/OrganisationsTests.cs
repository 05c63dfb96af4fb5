using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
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
    }
}
