using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PmcV2Tests
    {
        // A PMC record goes through its workflow: created, listed, moved on with changed checks, exported, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("PMC V2 Org");
            await user.WorkflowRecordJob("PmcV2", "SiteId", "PMC V2", "PMCV2UIDFormatOptions", "PMC_SSC");
        }
    }
}
