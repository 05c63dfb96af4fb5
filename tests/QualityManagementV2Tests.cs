using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class QualityManagementV2Tests
    {
        // The module's job (WorkflowRecordJob): create, read, list, close (its notification queued as Quality Management V2), Excel export, PDF (with its transitions), delete.
        [Fact]
        public Task QualityManagementV2Job()
        {
            return WorkflowRecordJob.Run("Quality Management", "QualityManagementV2", "QualityManagementV2UIDFormatOptions", "QUALITY_MANAGEMENT_V2_SSC", pdf: true, pdfTransitions: true, entityType: "quality_management_v2");
        }

        // A record's PDF lists its answered checks (label and value) and the files of a section that holds no checks.
        [Fact]
        public async Task RecordPdfListsChecklistAndSectionFiles()
        {
            string pdf = await WorkflowRecordJob.PrintedRecord("Quality Management", "QualityManagementV2", "QualityManagementV2UIDFormatOptions", "QUALITY_MANAGEMENT_V2_SSC",
                "{\"Sections\":[{\"SectionName\":\"Details\",\"Checks\":[{\"Label\":\"Spill area\",\"Type\":\"text\",\"Value\":\"Bay 4\"}]},{\"SectionName\":\"Photos\",\"SectionFiles\":[{\"Path\":\"uploads/spill.png\"}]}]}");
            Assert.Contains("Spill area Bay 4", pdf);
            Assert.Contains("uploads/spill.png", pdf);
        }
    }
}
