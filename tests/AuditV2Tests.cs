/*
 * Runs the shared WorkflowRecordJob checks for Audit V2, then posts an audit whose end date comes
 * before its start and expects the refusal message.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AuditV2Tests
    {
        // The module's job (WorkflowRecordJob); an audit whose end is before its start is refused.
        [Fact]
        public async Task AuditV2Job()
        {
            // The module name, the route and two further values are passed to WorkflowRecordJob as
            // they stand.
            await WorkflowRecordJob.Run("Audit V2", "AuditV2", "AuditUIDFormatOptions", "A_SSC");

            var s = OrgSetupSession.Create("Audit V2");
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/AuditV2",
                new { SiteId = s.SiteA, CategoryId = 1, StartTrigger = "Create", StartDate = "2030-01-11T08:00:00Z", EndDate = "2030-01-10T08:00:00Z" }, s.Token);
            Assert.Equal("Audit start date cannot be after end date", (string)refused.Body?["Message"]);
        }
    }
}
