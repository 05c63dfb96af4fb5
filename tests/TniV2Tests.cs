using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class TniV2Tests
    {
        // A training-needs record is raised through the organisation's workflow, read, listed, closed by an update and
        // deleted by a signed-in user with rights on TNI V2 (the module has no export); one that is not there answers an error.
        [Fact]
        public Task RecordGoesThroughItsWorkflow()
        {
            return WorkflowRecordJob.Run("TNI V2", "TniV2", "TniV2UIDFormatOptions", "TNIV2", export: false);
        }
    }
}
