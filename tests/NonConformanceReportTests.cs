using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NonConformanceReportTests
    {
        // A non-conformance report is raised through the organisation's workflow, read, listed, closed by an update, exported to a file
        // and deleted by a signed-in user with rights on Non-Conformance Report; one that is not there answers an error.
        [Fact]
        public Task NcrIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Non-Conformance Report", "NonConformanceReport", "NonConformanceReportUIDFormatOptions", "NonConformanceReport_SSC");
        }
    }
}
