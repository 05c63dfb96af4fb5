using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ActivitiesTests
    {
        // An activity is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on Activities; one that is not there answers an error.
        [Fact]
        public Task ActivityIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Activities", "Activities", "ActivitiesUIDFormatOptions", "Activities_SSC");
        }
    }
}
