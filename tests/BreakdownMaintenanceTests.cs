using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class BreakdownMaintenanceTests
    {
        // A breakdown goes through its workflow: created, listed, moved on with changed checks, exported as a list and as a PDF, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("Breakdown Maintenance Org");
            await user.WorkflowRecordJob("BreakdownMaintenance", "SiteId", "Breakdown Maintenance", "BreakdownMaintenanceUIDFormatOptions", "BDM_SSC", pdf: true);
        }
    }
}
