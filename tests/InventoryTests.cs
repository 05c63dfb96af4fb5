using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class InventoryTests
    {
        // An inventory item goes through its workflow: created, listed, moved on with changed checks, exported, deleted; an unknown
        // category is refused.
        [Fact]
        public async Task RecordGoesThroughItsWorkflow()
        {
            var user = await PermitsUser.SignUpAndIn("Inventory Org");
            await user.WorkflowRecordJob("Inventory", "SiteIds", "Inventory", "InventoryUIDFormatOptions", "INV_SSC");
        }
    }
}
