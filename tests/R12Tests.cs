using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class R12Tests
    {
        // An R12 record is raised through the organisation's workflow, read, listed, closed by an update and deleted by
        // a signed-in user with rights on R12; one that is not there answers an error. The module has no export route.
        [Fact]
        public Task R12RecordIsRaisedClosedAndDeleted()
        {
            return WorkflowRecordJob.Run("R12", "r12", "R12UIDFormatOptions", "R12_SSC", export: false);
        }
    }
}
