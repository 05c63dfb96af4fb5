using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LotoExecutionTests
    {
        // A LOTO execution goes through its workflow: created, listed, moved on with changed checks, exported, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("LotoExecution Org");
            await user.WorkflowRecordJob("LotoExecution", "SiteId", "LotoExecution", "LotoExecutionUIDFormatOptions", "LotoExecution_SSC");
        }
    }
}
