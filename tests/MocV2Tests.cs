using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class MocV2Tests
    {
        // A management-of-change request is raised through the organisation's workflow, read, listed, closed by an update,
        // exported to a file and deleted by a signed-in user with rights on Moc V2; one that is not there answers an error.
        [Fact]
        public Task MocIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Moc V2", "MocV2", "MocV2UIDFormatOptions", "MOC_SSC");
        }
    }
}
