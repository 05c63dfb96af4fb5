using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ConsequenceManagementTests
    {
        // A consequence management record is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on Consequence Management; one that is not there answers an error.
        [Fact]
        public Task ConsequenceRecordIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Consequence Management", "ConsequenceManagement", "ConsequenceManagementUIDFormatOptions", "ConsequenceManagement_SSC");
        }
    }
}
