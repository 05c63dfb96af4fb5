using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class HiraV2Tests
    {
        // The module's job (WorkflowRecordJob): create, read, list, close (its notification queued as HIRA V2), Excel export, delete.
        [Fact]
        public Task HiraV2Job()
        {
            return WorkflowRecordJob.Run("HIRA V2", "HiraV2", "HiraUIDFormatOptions", "H_SSC", entityType: "hira_v2");
        }
    }
}
