using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R11Tests
    {
        // An R11 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R11; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R11RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R11", "r11", "R11UIDFormatOptions", "R11_SSC", export: false);
        }
    }
}
