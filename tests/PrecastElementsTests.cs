/*
 * Exercises the precast element endpoints as one signed-up user. An element is posted, found
 * through the POST listing, changed, read back, deleted and confirmed gone, and then a post that
 * lacks its UniqueId is checked for refusal. Each later call uses the id from the first post, so
 * the order matters.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PrecastElementsTests
    {
        // A precast element is created, listed, changed, read and deleted; one without its UniqueId is refused.
        [Fact]
        public async Task ElementIsCreatedListedChangedAndDeleted()
        {
            var user = await PermitsUser.SignUpAndIn("Precast Elements Org");
            string path = "Organisations/" + user.OrgId + "/Precast/Elements";
            // Six hex digits of a fresh Guid keep the UniqueId distinct across runs, for example
            // C-3fa9b1, so the listing check matches this element only.
            string uniqueId = "C-" + Guid.NewGuid().ToString("N").Substring(0, 6);

            var created = await user.Call(HttpMethod.Post, path, new { ElementType = "COLUMN", UniqueId = uniqueId, Level = "L1", Length = 3000, Grade = "M40" });
            Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST Precast/Elements: " + TestEnv.Show(created));
            long id = (long)created.Body["Data"]["Id"];

            var listed = await user.Call(HttpMethod.Post, path + "/All", new { ElementType = "COLUMN" });
            Assert.True(listed.Status == 200, "POST Precast/Elements/All: " + TestEnv.Show(listed));
            Assert.Contains(listed.Body.SelectTokens("$.Data.Elements[*].UniqueId"), u => (string)u == uniqueId);

            // Only Level is sent. The read-back checks that it became L2; it does not check that
            // the other fields kept their values.
            var changed = await user.Call(HttpMethod.Put, path + "/" + id, new { Level = "L2" });
            Assert.True(changed.Status == 200 && (string)changed.Body["Status"] == "Success", "PUT Precast/Elements: " + TestEnv.Show(changed));
            var read = await user.Call(HttpMethod.Get, path + "/" + id);
            Assert.Equal("L2", (string)read.Body["Data"]["Level"]);

            var deleted = await user.Call(HttpMethod.Delete, path + "/" + id);
            Assert.True(deleted.Status == 200 && (string)deleted.Body["Status"] == "Success", "DELETE Precast/Elements: " + TestEnv.Show(deleted));
            var gone = await user.Call(HttpMethod.Get, path + "/" + id);
            Assert.NotEqual("Success", (string)gone.Body["Status"]);

            var refused = await user.Call(HttpMethod.Post, path, new { ElementType = "COLUMN", Level = "L1" });
            Assert.NotEqual("Success", (string)refused.Body["Status"]);
        }
    }
}
