using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ContractorLifecycleTests
    {
        // A contractor lifecycle record of a category, with the organisation's record number format and workflow set
        // up, is created, read, listed, closed, exported and deleted by a signed-in user with rights on the module
        // (WorkflowRecordJob); an unknown record answers an error.
        [Fact]
        public Task ContractorLifecycleRecordGoesThroughItsWorkflow()
        {
            return WorkflowRecordJob.Run("Contractor Lifecycle", "ContractorLifecycle", "ContractorLifecycleUIDFormatOptions", "ContractorLifecycle_SSC");
        }
    }
}
