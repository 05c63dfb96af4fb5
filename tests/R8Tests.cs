using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R8Tests
    {
        // An R8 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R8; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R8RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R8", "r8", "R8UIDFormatOptions", "R8_SSC", export: false);
        }
    }
}
