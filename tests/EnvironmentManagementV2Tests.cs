using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class EnvironmentManagementV2Tests
    {
        // The module's job (WorkflowRecordJob): create, read, list, close, Excel export, PDF (with its transitions), delete.
        [Fact]
        public Task EnvironmentManagementV2Job()
        {
            return WorkflowRecordJob.Run("Environment Management", "EnvironmentManagementV2", "EnvironmentManagementV2UIDFormatOptions", "ENVIRONMENT_MANAGEMENT_V2_SSC", pdf: true, pdfTransitions: true);
        }
    }
}
