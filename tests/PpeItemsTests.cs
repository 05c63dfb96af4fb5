using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PpeItemsTests
    {
        // A PPE item is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on PPE Items; one that is not there answers an error.
        [Fact]
        public Task RecordGoesThroughItsWorkflow()
        {
            return WorkflowRecordJob.Run("PPE Items", "PpeItemsV2", "PpeItemsUIDFormatOptions", "PpeItems_SSC");
        }
    }
}
