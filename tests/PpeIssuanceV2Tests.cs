using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PpeIssuanceV2Tests
    {
        // A PPE issuance is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on PPE Issuance V2; one that is not there answers an error.
        [Fact]
        public Task RecordGoesThroughItsWorkflow()
        {
            return WorkflowRecordJob.Run("PPE Issuance V2", "PpeIssuanceV2", "PpeIssuanceV2UIDFormatOptions", "PpeIssuanceV2_SSC");
        }
    }
}
