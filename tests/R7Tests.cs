using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R7Tests
    {
        // An R7 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R7; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R7RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R7", "r7", "R7UIDFormatOptions", "R7_SSC", export: false);
        }
    }
}
