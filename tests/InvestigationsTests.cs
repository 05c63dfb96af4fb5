using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class InvestigationsTests
    {
        // An investigation is raised through the organisation's workflow, read, listed, closed by an update,
        // exported to a file, printed to a PDF and deleted by a signed-in user with rights on Investigations; one that is not
        // there answers an error.
        [Fact]
        public Task InvestigationIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Investigations", "Investigations", "InvestigationsUIDFormatOptions", "INV_SSC", pdf: true);
        }
    }
}
