/*
 * Drives the trigger configuration routes of one module category. The Sync call creates the
 * trigger and returns its ConfigId, which the listing, the delete and the final check all key on.
 * Deletion goes through an organisation-level route that names neither module nor category, while
 * listing stays on the category route.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class TriggerConfigsTests
    {
        // The triggers of a module category are synced, listed and deleted; the dropdowns offer the condition operators;
        // a trigger with an unknown action is refused.
        [Fact]
        public async Task TriggersAreSyncedListedAndDeleted()
        {
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("Trigger Module");
            int categoryId = ModulesTestData.NewCategory(user.OrgId, moduleId, "Daily talk");
            string root = "Organisations/" + user.OrgId + "/Modules/" + moduleId + "/Categories/" + categoryId + "/Trigger-Configs";

            var synced = await TestEnv.CallApi(HttpMethod.Post, root + "/Sync", new
            {
                TriggerEvent = "record_updated",
                Triggers = new[] { new {
                    // The trigger targets the same module and category. It fires on a transition
                    // from 1 to 2 and maps a static value into the uid column.
                    Name = "Follow-up talk", Status = 1, ActionType = "create_record", TargetModuleId = moduleId, TargetModuleTypeId = categoryId,
                    Transitions = new[] { new { From = new[] { 1 }, To = new[] { 2 } } },
                    Mappings = new[] { new { SourceType = "static", SourceStaticValue = "follow-up", TargetType = "db_column", TargetDbColumn = "uid" } } } }
            }, user.Token);
            Assert.True(synced.Status == 200 && (string)synced.Body["Status"] == "Success", "POST Sync: " + TestEnv.Show(synced));
            int configId = (int)synced.Body["Data"]["Triggers"][0]["ConfigId"];

            var listed = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.True(listed.Status == 200, "GET Trigger-Configs: " + TestEnv.Show(listed));
            // Single fails the test if the listing holds this config id zero times or more than
            // once.
            var trigger = listed.Body["Data"]["Triggers"].Single(t => (int)t["ConfigId"] == configId);
            Assert.Equal("follow-up", (string)trigger["Mappings"][0]["SourceStaticValue"]);

            var dropdowns = await TestEnv.CallApi(HttpMethod.Get, "Trigger-Configs/Dropdowns", null, user.Token);
            Assert.Contains(dropdowns.Body["Data"]["ConditionOperators"], o => (string)o["Value"] == "equals");

            // This second sync omits TriggerEvent and uses the action send_mail. Only a Fail
            // status is asserted, so the test does not show which of the two caused the refusal.
            var unknownAction = await TestEnv.CallApi(HttpMethod.Post, root + "/Sync",
                new { Triggers = new[] { new { Name = "Mail", Status = 1, ActionType = "send_mail", TargetModuleId = moduleId } } }, user.Token);
            Assert.Equal("Fail", (string)unknownAction.Body["Status"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "Organisations/" + user.OrgId + "/Trigger-Configs/" + configId, null, user.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE: " + TestEnv.Show(deleted));
            // The listing is read again so the deleted config must be absent, not merely reported
            // as deleted.
            var after = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.DoesNotContain(after.Body["Data"]["Triggers"], t => (int)t["ConfigId"] == configId);
        }
    }
}
