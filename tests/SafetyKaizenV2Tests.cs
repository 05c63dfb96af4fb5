using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SafetyKaizenV2Tests
    {
        // A safety kaizen is raised through the organisation's workflow, read, listed, closed by an update, exported to a
        // file and deleted by a signed-in user with rights on Safety Kaizen V2; one that is not there answers an error.
        [Fact]
        public Task KaizenIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Safety Kaizen V2", "SafetyKaizenV2", "SafetyKaizenV2UIDFormatOptions", "SK", pdf: true);
        }
    }
}
