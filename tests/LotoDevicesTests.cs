using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class LotoDevicesTests
    {
        // A LOTO device goes through its workflow: created, listed, moved on with changed checks, exported, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("LotoDevices Org");
            await user.WorkflowRecordJob("LotoDevices", "SiteId", "LotoDevices", "LotoDevicesUIDFormatOptions", "LotoDevices_SSC");
        }
    }
}
