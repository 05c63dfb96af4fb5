using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class FirTests
    {
        // A first information report (FIR) is raised through the organisation's workflow, read, listed, closed by an update,
        // exported to a file, printed to a PDF and deleted by a signed-in user with rights on FIR; one that is not
        // there answers an error.
        [Fact]
        public Task FirIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("FIR", "Fir", "FirUidFormatOptions", "FIR_SSC", pdf: true);
        }
    }
}
