using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ToolboxTalkTests
    {
        // A toolbox talk is recorded through the organisation's workflow, read, listed, closed by an update, exported to a
        // file and deleted by a signed-in user with rights on Toolbox Talk; one that is not there answers an error.
        [Fact]
        public Task TalkIsRecordedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Toolbox Talk", "ToolboxTalk", "ToolboxTalkUIDFormatOptions", "ToolboxTalk_SSC");
        }
    }
}
