using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AssetsV2Tests
    {
        // An asset goes through its workflow: created, listed, moved on with changed checks, exported, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("Assets V2 Org");
            await user.WorkflowRecordJob("AssetsV2", "SiteId", "Assets V2", "AssetsV2UIDFormatOptions", "AssetsV2_SSC");
        }
    }
}
