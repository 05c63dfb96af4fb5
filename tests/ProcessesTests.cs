/*
 * Runs the process endpoints for an organisation whose session has rights on Processes, passing
 * the session token on every call. The steps are create, list, rename, read back, a refused empty
 * name, delete, and a 404 on the next read. All steps share the id from the create, so they must
 * run in order.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class ProcessesTests
    {
        // A process of an organisation is created, listed, read, renamed and deleted by a signed-in user with rights
        // on Processes; a process without a name is refused.
        [Fact]
        public async Task ProcessIsCreatedListedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Processes");
            string org = "Organisations/" + s.OrgId;

            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/Processes", new { ProcessName = "Welding" }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Processes: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["ProcessId"];

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/Processes/All", new { }, s.Token);
            Assert.Contains(list.Body["Data"]["Processes"], p => (int)p["Id"] == id);

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/Processes/" + id, new { ProcessName = "Cutting" }, s.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT Processes: " + TestEnv.Show(changed));
            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Processes/" + id, null, s.Token);
            Assert.Equal("Cutting", (string)read.Body["Data"]["ProcessName"]);

            // An empty name must answer HTTP 400, which is stricter than the Status string that
            // the other steps read.
            var noName = await TestEnv.CallApi(HttpMethod.Post, org + "/Processes", new { ProcessName = "" }, s.Token);
            Assert.Equal(400, noName.Status);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/Processes/" + id, null, s.Token);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Processes: " + TestEnv.Show(deleted));
            // After deletion the read must answer 404, not merely some status other than Success.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Processes/" + id, null, s.Token)).Status);
        }
    }
}
