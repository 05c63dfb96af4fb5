using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class UsersControllerTests
    {
        /// <summary>
        /// A customer who signed up keeps the organisation's designations: one is created, listed, read, renamed and
        /// deleted, then no longer found; one without a name is refused. Adding a user waits for a licence: the
        /// free-trial organisation is answered 405.
        /// </summary>
        [Fact]
        public async Task DesignationIsCreatedListedChangedAndDeleted()
        {
            var owner = await PermitsUser.SignUpAndIn("Designations " + Guid.NewGuid().ToString("N").Substring(0, 6));
            string path = "Organisations/" + owner.OrgId + "/Designation";

            var created = await owner.Call(HttpMethod.Post, path, new { Name = "Welder", Description = "Hot work" });
            Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST Designation: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["Id"];

            var listed = await owner.Call(HttpMethod.Get, "Organisations/" + owner.OrgId + "/Designations");
            Assert.Contains(listed.Body["Data"].Select(d => (int)d["Id"]), x => x == id);

            var renamed = await owner.Call(HttpMethod.Put, path + "/" + id, new { Name = "Senior welder", Description = "Hot work" });
            Assert.True((string)renamed.Body["Status"] == "Success", "PUT Designation: " + TestEnv.Show(renamed));
            var read = await owner.Call(HttpMethod.Get, path + "/" + id);
            Assert.Equal("Senior welder", (string)read.Body["Data"]["Name"]);

            var deleted = await owner.Call(HttpMethod.Delete, path + "/" + id);
            Assert.True((string)deleted.Body["Status"] == "Success", "DELETE Designation: " + TestEnv.Show(deleted));
            var gone = await owner.Call(HttpMethod.Get, path + "/" + id);
            Assert.NotEqual("Success", (string)gone.Body["Status"]);

            var nameless = await owner.Call(HttpMethod.Post, path, new { Description = "no name" });
            Assert.True(nameless.Status == 400 && ((string)nameless.Body["Message"]).Contains("name is required"), "POST Designation without a name: " + TestEnv.Show(nameless));

            var unlicensed = await owner.Call(HttpMethod.Post, "Organisations/" + owner.OrgId + "/AddAllUserTypes",
                new { FirstName = "Lee", LastName = "Hand", CountryCode = "+44", MobileNumber = "7700900123" });
            Assert.True(unlicensed.Status == 405, "POST AddAllUserTypes on the free trial: " + TestEnv.Show(unlicensed));
        }
    }
}
