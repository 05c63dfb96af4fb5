/*
 * Runs the shared Kiken Yochi Training job, then checks one refusal by its exact message.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class KikenYochiTrainingTests
    {
        // The module's job (WorkflowRecordJob); a category the organisation lacks is refused.
        [Fact]
        public async Task KikenYochiTrainingJob()
        {
            await WorkflowRecordJob.Run("Kiken Yochi Training", "KikenYochiTraining", "KikenYochiTrainingUIDFormatOptions", "KYT_SSC");

            var s = OrgSetupSession.Create("Kiken Yochi Training");
            // A fresh session posts CategoryId int.MaxValue, an id no category of this
            // organisation holds. The Message text is compared word for word.
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/KikenYochiTraining",
                new { SiteId = s.SiteA, CategoryId = int.MaxValue, StartTrigger = "Create" }, s.Token);
            Assert.Equal("Category configuration not found by ID", (string)refused.Body?["Message"]);
        }
    }
}
