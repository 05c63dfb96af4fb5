using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ContractorLifecycleTests
    {
        // A contractor lifecycle record of a category, with the organisation's record number format and workflow set
        // up, is created, read, listed, closed, exported and deleted by a signed-in user with rights on the module
        // (WorkflowRecordJob); an unknown record answers an error. In an organisation without page flags a record is
        // created too, and its transition history holds its first state.
        [Fact]
        public async Task ContractorLifecycleRecordGoesThroughItsWorkflow()
        {
            await WorkflowRecordJob.Run("Contractor Lifecycle", "ContractorLifecycle", "ContractorLifecycleUIDFormatOptions", "ContractorLifecycle_SSC");

            var s = OrgSetupSession.Create("Contractor Lifecycle");
            int categoryId = WorkflowRecordJob.Prepare(s, "Contractor Lifecycle", null, null, null), moduleId;
            using (var db = TestEnv.OpenDb())
                moduleId = Convert.ToInt32(new MySqlCommand("SELECT id FROM mimeto_modules WHERE name = 'Contractor Lifecycle' LIMIT 1", db).ExecuteScalar());
            var created = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/ContractorLifecycle",
                new { SiteId = s.SiteA, CategoryId = categoryId, StartTrigger = "Create", Checks = new { Sections = new object[0] } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST ContractorLifecycle without page flags: " + TestEnv.Show(created));
            await TestEnv.CallApi(HttpMethod.Post, "Module-Id-Table-Mapping", new { ModuleId = moduleId, TableName = "contractor_lifecycle_checks", EntityIdColumnName = "contractor_lifecycle_id" }, s.Token);
            var history = await TestEnv.CallApi(HttpMethod.Get, "Transition-History?orgId=" + s.OrgId + "&moduleId=" + moduleId + "&entityId=" + (int)created.Body["Data"]["Id"], null, s.Token);
            Assert.True((string)history.Body?["Data"]?["transitionHistoryData"]?[0]?["StateName"] == "Open", "GET Transition-History: " + TestEnv.Show(history));
        }
    }
}
