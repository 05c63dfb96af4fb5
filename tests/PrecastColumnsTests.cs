/*
 * Drives the precast grid column endpoints end to end as a freshly signed-up user. One column is
 * posted, found in the listing for its element type, changed, deleted and checked gone, and then a
 * post without a label is checked for refusal. Every later call uses the id returned by the first
 * post, so the steps must run in this order.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PrecastColumnsTests
    {
        // A custom grid column is added to an element type, listed, renamed and deleted; one without a label is refused.
        [Fact]
        public async Task ColumnIsAddedListedRenamedAndDeleted()
        {
            var user = await PermitsUser.SignUpAndIn("Precast Columns Org");
            string path = "Organisations/" + user.OrgId + "/Precast/Columns";

            var created = await user.Call(HttpMethod.Post, path, new { ElementType = "COLUMN", Label = "Rebar Grade", DataType = "text" });
            Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST Precast/Columns: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];
            // The test expects the server to derive the key from the label: "Rebar Grade" must
            // come back as "rebar_grade".
            Assert.Equal("rebar_grade", (string)created.Body["Data"]["Key"]);

            var listed = await user.Call(HttpMethod.Get, path + "?elementType=COLUMN");
            Assert.Contains(listed.Body.SelectTokens("$.Data[*].Id"), c => (int)c == id);

            var renamed = await user.Call(HttpMethod.Put, path + "/" + id, new { Label = "Rebar grade (IS)", Visible = false });
            Assert.True(renamed.Status == 200 && (string)renamed.Body["Data"]["Label"] == "Rebar grade (IS)", "PUT Precast/Columns: " + TestEnv.Show(renamed));

            var deleted = await user.Call(HttpMethod.Delete, path + "/" + id);
            Assert.True(deleted.Status == 200 && (string)deleted.Body["Status"] == "Success", "DELETE Precast/Columns: " + TestEnv.Show(deleted));
            var after = await user.Call(HttpMethod.Get, path + "?elementType=COLUMN");
            Assert.DoesNotContain(after.Body.SelectTokens("$.Data[*].Id"), c => (int)c == id);

            // Only the Status field is checked here, not the HTTP code, so any answer other than
            // Success passes.
            var refused = await user.Call(HttpMethod.Post, path, new { ElementType = "COLUMN" });
            Assert.NotEqual("Success", (string)refused.Body["Status"]);
        }
    }
}
