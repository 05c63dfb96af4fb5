using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LicenceTests
    {
        // The licence rule of AclBll: an organisation with no invoice running today (none at all here) has an expired
        // licence, so a signed-in member's call to a licence-required route is refused with 405. The same call without a
        // token gets the access check's 400, so the route is matched and the 405 is the licence rule's, not routing's.
        [Fact]
        public async Task ExpiredLicenceAnswers405()
        {
            var s = OrgSetupSession.Create("Integrations");
            var noToken = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Integrations", new { Name = "Licence check" });
            Assert.True(noToken.Status == 400, "POST Organisations/{id}/Integrations without a token: " + TestEnv.Show(noToken));
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/Integrations",
                new { Name = "Licence check" }, s.Token);
            Assert.True(refused.Status == 405, "POST Organisations/{id}/Integrations: " + TestEnv.Show(refused));
        }
    }
}
