using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SafetyCommitteeMeetingTests
    {
        // A safety committee meeting is recorded through the organisation's workflow, read, listed, closed by an update,
        // exported to a file and deleted by a signed-in user with rights on the module; one that is not there answers an error.
        [Fact]
        public Task MeetingIsRecordedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Safety Committee Meeting", "SafetyCommitteeMeeting", "SafetyCommitteeMeetingUIDFormatOptions", "SafetyCommitteeMeeting_SSC");
        }
    }
}
