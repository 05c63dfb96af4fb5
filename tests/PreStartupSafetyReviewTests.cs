using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PreStartupSafetyReviewTests
    {
        // A pre-startup safety review is raised through the organisation's workflow, read, listed, closed by an update,
        // exported to a file and deleted by a signed-in user with rights on the module; one that is not there answers an error.
        [Fact]
        public Task ReviewIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Pre Startup Safety Review", "PreStartupSafetyReviews", "PreStartupSafetyReviewUIDFormatOptions", "PreStartupSafetyReview_SSC");
        }
    }
}
