using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class HealthV2Tests
    {
        // A health record is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on Health V2; one that is not there answers an error.
        [Fact]
        public Task RecordGoesThroughItsWorkflow()
        {
            return WorkflowRecordJob.Run("Health V2", "HealthV2", "HealthV2UIDFormatOptions", "HT_SSC");
        }
    }
}
