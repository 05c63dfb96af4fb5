using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class VisitorManagementTests
    {
        // A visitor is registered through the organisation's workflow, read, listed, moved on by an update, exported to a file,
        // printed to a PDF through the organisation's report template and deleted by a signed-in user with rights on Visitor
        // Management; one that is not there answers an error.
        [Fact]
        public Task VisitorIsRegisteredUpdatedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Visitor Management", "VisitorManagement", "VisitorManagementUIDFormatOptions", "VisitorManagement_SSC", pdf: true, reportTemplate: "visitor-management-record");
        }
    }
}
