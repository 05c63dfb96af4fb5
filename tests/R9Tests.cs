using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R9Tests
    {
        // An R9 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R9; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R9RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R9", "r9", "R9UIDFormatOptions", "R9_SSC", export: false);
        }
    }
}
