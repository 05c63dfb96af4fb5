using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ReportsV2Tests
    {
        // A Reports V2 record is raised through the organisation's workflow, read, listed, closed by an update, exported
        // to a file, printed to a PDF through the category's report template and deleted by a signed-in user with rights on
        // Reports V2; one that is not there answers an error.
        [Fact]
        public Task ReportIsRaisedClosedExportedPrintedAndDeleted()
        {
            return WorkflowRecordJob.Run("Reports V2", "reports-v2", "ReportsV2UIDFormatOptions", "ReportsV2_SSC", pdf: true, reportTemplate: "reports-v2-record");
        }
    }
}
