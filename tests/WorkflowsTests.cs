/*
 * Tests the per-module workflow API in two parts. State types are added by name, listed and
 * removed. A whole workflow is then built from transitions, queried for its states, startable
 * states, available transitions and static actors, replaced and deleted. Each test makes a fresh
 * organisation session and a new module through ModulesTestData, so ids and names cannot clash
 * between tests or runs. Responses are judged by their Status, Data and Message fields.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class WorkflowsTests
    {
        // The workflow state types of a module are added by name, listed and deleted through the State Router (the
        // stand-in keeps them in workflow_state_types); deleting an unknown type gets its error answer.
        [Fact]
        public async Task StateTypesAreAddedListedAndDeleted()
        {
            // No module name is passed to Create here, unlike the other test classes.
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("Workflow Module");
            string root = "Organisations/" + user.OrgId + "/Modules/" + moduleId + "/Workflows/States/Types";

            var added = await TestEnv.CallApi(HttpMethod.Post, root, new { Names = new[] { "Open", "Closed" } }, user.Token);
            Assert.True(added.Status == 200 && (string)added.Body["Status"] == "Success", "POST state types: " + TestEnv.Show(added));
            // The answer maps each name sent to its new id; the id of "Closed" is used for the
            // delete below.
            int closedId = (int)added.Body["Data"]["Result"]["Closed"];

            var listed = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.True(listed.Status == 200, "GET state types: " + TestEnv.Show(listed));
            // The list must come back in the order the names were sent.
            Assert.Equal(new[] { "Open", "Closed" }, listed.Body["Data"].Select(t => (string)t["Name"]).ToArray());

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, root + "/" + closedId, null, user.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE state type: " + TestEnv.Show(deleted));
            var after = await TestEnv.CallApi(HttpMethod.Get, root, null, user.Token);
            Assert.DoesNotContain(after.Body["Data"], t => (int)t["Id"] == closedId);

            // Adding 100000 to a freshly made id gives an id that is assumed not to exist; the
            // answer is checked by its message text.
            var unknown = await TestEnv.CallApi(HttpMethod.Delete, root + "/" + (closedId + 100000), null, user.Token);
            Assert.Equal("State type not found.", (string)unknown.Body["Message"]);
        }

        // A module's workflow is created (a second one for the same module is refused), read with its states, started
        // and moved by the roles given, its static actors listed, then replaced and deleted through the State Router
        // (the stand-in keeps it in the workflow_* tables).
        [Fact]
        public async Task WorkflowIsCreatedReadUpdatedAndDeleted()
        {
            var user = OrgSetupSession.Create();
            // Before any workflow call, an invoice row is inserted whose period runs from one day
            // back to thirty days ahead of today's UTC date.
            using (var db = TestEnv.OpenDb())
                new MySql.Data.MySqlClient.MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + user.OrgId
                    + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            string root = "Organisations/" + user.OrgId + "/Modules/" + ModulesTestData.NewModule("Workflow Module") + "/Workflows";
            // Builds one transition: a null from-state marks a start transition. A static actor
            // name adds a single actor rule of ActorType 4 with that key; without one, the rule
            // list is empty.
            object Step(string from, string to, string trigger, string staticActor = null) => new { FromStateName = from, ToStateName = to, TriggerName = trigger, TriggerDisplayName = trigger, TransitionType = 1,
                ActorRules = staticActor == null ? new object[0] : new object[] { new { ActorType = 4, StaticActorKey = staticActor } } };

            // Start leads into Open, Close leads from Open to Closed, and Approve leads from Open
            // to Approved with Supervisor as its static actor, giving 3 transitions in total.
            var created = await TestEnv.CallApi(HttpMethod.Post, root, new { Transitions = new[] { Step(null, "Open", "Start"), Step("Open", "Closed", "Close"), Step("Open", "Approved", "Approve", "Supervisor") } }, user.Token);
            Assert.True((string)created.Body?["Status"] == "Success" && (int?)created.Body["Data"]?["Result"]?["TotalTransitions"] == 3, "POST Workflows: " + TestEnv.Show(created));
            var read = await TestEnv.CallApi(HttpMethod.Post, root + "/States", new { }, user.Token);
            // Transitions and states come back in the order they were created.
            Assert.Equal(new[] { "Start", "Close", "Approve" }, read.Body["Data"]["Transitions"].Select(t => (string)t["Trigger"]).ToArray());
            Assert.Equal(new[] { "Open", "Closed", "Approved" }, read.Body["Data"]["States"].Select(t => (string)t["StateName"]).ToArray());
            // A second POST for a module that already has a workflow answers "Fail".
            Assert.Equal("Fail", (string)(await TestEnv.CallApi(HttpMethod.Post, root, new { Transitions = new[] { Step(null, "Open", "Start") } }, user.Token)).Body["Status"]);
            var startable = await TestEnv.CallApi(HttpMethod.Get, root + "/States/Startable", null, user.Token);
            // Only the Start transition has no from-state, so Open must be the first startable
            // state.
            Assert.True((string)startable.Body?["Data"]?[0]?["StateName"] == "Open", "Startable: " + TestEnv.Show(startable));
            var available = await TestEnv.CallApi(HttpMethod.Get, root + "/Transitions/Available?currentEntityState=Open", null, user.Token);
            // Only Close is returned for Open, although Approve also leaves Open; Approve is the
            // transition that has the static actor rule.
            Assert.Equal(new[] { "Close" }, available.Body["Data"].Select(t => (string)t["Trigger"]).ToArray());
            var targets = await TestEnv.CallApi(HttpMethod.Post, root + "/Static-Actor/Notifications", new { }, user.Token);
            // Approve is the only step with a static actor, so the notification targets are
            // exactly ["Supervisor"].
            Assert.Equal(new[] { "Supervisor" }, targets.Body["Data"].Select(k => (string)k).ToArray());
            // The global Static-Actor list may hold other keys, so the check is only that
            // Supervisor is among them.
            Assert.Contains("Supervisor", (await TestEnv.CallApi(HttpMethod.Get, "Workflows/Static-Actor", null, user.Token)).Body["Data"].Select(k => (string)k));

            // The PUT replaces the whole transition list and leaves Approve out, so States then
            // reports 2 transitions.
            var updated = await TestEnv.CallApi(HttpMethod.Put, root, new { Transitions = new[] { Step(null, "Open", "Start"), Step("Open", "Closed", "Close") } }, user.Token);
            Assert.True((string)updated.Body?["Status"] == "Success", "PUT Workflows: " + TestEnv.Show(updated));
            Assert.Equal(2, (await TestEnv.CallApi(HttpMethod.Post, root + "/States", new { }, user.Token)).Body["Data"]["Transitions"].Count());
            var deleted = await TestEnv.CallApi(HttpMethod.Delete, root, new { }, user.Token);
            // The delete answer nests its boolean flag as Data.Data.
            Assert.True((bool?)deleted.Body?["Data"]?["Data"] == true, "DELETE Workflows: " + TestEnv.Show(deleted));
            // After the delete, reading the states answers with this message.
            Assert.Equal("Unable to find any workflow definition", (string)(await TestEnv.CallApi(HttpMethod.Post, root + "/States", new { }, user.Token)).Body["Message"]);
        }
    }
}
