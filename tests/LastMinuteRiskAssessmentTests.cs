/*
 * Runs the shared Last Minute Risk Assessment job with its PDF, then checks one refusal by its
 * exact message.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LastMinuteRiskAssessmentTests
    {
        // The module's job (WorkflowRecordJob), with the record's PDF; a site the organisation lacks is refused.
        [Fact]
        public async Task LastMinuteRiskAssessmentJob()
        {
            await WorkflowRecordJob.Run("Last Minute Risk Assessment", "LastMinuteRiskAssessment", "LastMinuteRiskAssessmentUIDFormatOptions", "LMRA_SSC", pdf: true);

            var s = OrgSetupSession.Create("Last Minute Risk Assessment");
            // SiteId int.MaxValue is a site this organisation lacks, while the category is a plain
            // 1. The Message text is compared word for word.
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/LastMinuteRiskAssessment",
                new { SiteId = int.MaxValue, CategoryId = 1, StartTrigger = "Create" }, s.Token);
            Assert.Equal("Site not found or inactive for given site Id", (string)refused.Body?["Message"]);
        }
    }
}
