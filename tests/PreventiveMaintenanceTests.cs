using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PreventiveMaintenanceTests
    {
        // A preventive maintenance task goes through its workflow: created, listed, moved on with changed checks, exported as a list and as a PDF, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("Preventive Maintenance Org");
            await user.WorkflowRecordJob("PreventiveMaintenance", "SiteId", "Preventive Maintenance", "PreventiveMaintenanceUIDFormatOptions", "PM_SSC", pdf: true);
        }
    }
}
