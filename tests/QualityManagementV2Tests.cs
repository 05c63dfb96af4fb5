using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class QualityManagementV2Tests
    {
        // The module's job (WorkflowRecordJob): create, read, list, close, Excel export, PDF (with its transitions), delete.
        [Fact]
        public Task QualityManagementV2Job()
        {
            return WorkflowRecordJob.Run("Quality Management", "QualityManagementV2", "QualityManagementV2UIDFormatOptions", "QUALITY_MANAGEMENT_V2_SSC", pdf: true, pdfTransitions: true);
        }
    }
}
