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

        // A record's PDF lists its answered checks (label and value) and the files of a section that holds no checks.
        [Fact]
        public async Task RecordPdfListsChecklistAndSectionFiles()
        {
            string pdf = await WorkflowRecordJob.PrintedRecord("Environment Management", "EnvironmentManagementV2", "EnvironmentManagementV2UIDFormatOptions", "ENVIRONMENT_MANAGEMENT_V2_SSC",
                "{\"Sections\":[{\"SectionName\":\"Details\",\"Checks\":[{\"Label\":\"Spill area\",\"Type\":\"text\",\"Value\":\"Bay 4\"}]},{\"SectionName\":\"Photos\",\"SectionFiles\":[{\"Path\":\"uploads/spill.png\"}]}]}");
            Assert.Contains("Spill area Bay 4", pdf);
            Assert.Contains("uploads/spill.png", pdf);
        }
    }
}
