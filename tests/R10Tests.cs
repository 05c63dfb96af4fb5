using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R10Tests
    {
        // An R10 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R10; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R10RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R10", "r10", "R10UIDFormatOptions", "R10_SSC", export: false);
        }
    }
}
