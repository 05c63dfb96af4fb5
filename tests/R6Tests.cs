using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R6Tests
    {
        // An R6 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R6; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R6RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R6", "r6", "R6UIDFormatOptions", "R6_SSC", export: false);
        }
    }
}
