using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LicenceTests
    {
        // The licence rule of AclBll: an organisation with no invoice running today (none at all here) has an expired
        // licence, so a signed-in member's call to a licence-required route is refused with 405.
        [Fact]
        public async Task ExpiredLicenceAnswers405()
        {
            var s = OrgSetupSession.Create("Integrations");
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Integrations",
                new { Name = "Licence check" }, s.Token);
            Assert.True(refused.Status == 405, "POST Organisations/{id}/Integrations: " + TestEnv.Show(refused));
        }
    }
}
