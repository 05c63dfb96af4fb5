/*
 * Adds an app version whose number is new for this run, then finds it in three listings: a paged
 * search of all versions, a device listing sorted by the IsTelmevo flag, and an all-versions
 * listing sorted by a column name the repository does not map. The version string serves both as
 * the posted value and as the search term, so each listing is narrowed to this one version.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AppVersionsTests
    {
        [Fact]
        public async Task AddedVersionIsListed()
        {
            // Ticks modulo 100000 gives a middle part from 0 to 99999. Ticks ending in 0012345
            // give "9.12345.1", so a run rarely finds a version left by an earlier run.
            string version = "9." + (DateTime.UtcNow.Ticks % 100000) + ".1";
            var added = await TestEnv.CallApi(HttpMethod.Post, "AppVersions", new
            {
                DeviceType = 0,
                Version = version,
                IsDeprecated = false,
                IsLatestVersion = false,
                Description = "test build " + version,
                ReleaseNotes = "notes",
                IsTelmevo = false,
            });
            // The status is checked before the body is read, so a failed call shows the whole
            // response through Show instead of failing on a missing field.
            Assert.True(added.Status == 200, "POST AppVersions: " + TestEnv.Show(added));
            Assert.Equal("Success", (string)added.Body["Status"]);

            var all = await TestEnv.CallApi(HttpMethod.Get, "AppVersions/All?PageNumber=1&PageLimit=50&SearchTerm=" + version);
            Assert.True(all.Status == 200, "GET AppVersions/All: " + TestEnv.Show(all));
            // "$..Version" searches at any depth, so the check holds however the list is wrapped
            // in the response.
            Assert.Contains(all.Body.SelectTokens("$..Version"), v => (string)v == version);

            // A sort by IsTelmevo, or by a name the repository does not map, still lists the version.
            var byFlag = await TestEnv.CallApi(HttpMethod.Get, "AppVersions?DeviceType=android&SortingColumn=IsTelmevo&SortingOrder=asc&SearchTerm=" + version);
            // The null-conditional on Body turns a missing body into a failed assertion with the
            // response shown, not a null reference.
            Assert.True((string)byFlag.Body?["Status"] == "Success", "GET AppVersions by IsTelmevo: " + TestEnv.Show(byFlag));
            Assert.Contains(byFlag.Body.SelectTokens("$..Version"), v => (string)v == version);
            var byOther = await TestEnv.CallApi(HttpMethod.Get, "AppVersions/All?SortingColumn=Build&SortingOrder=desc&SearchTerm=" + version);
            Assert.True((string)byOther.Body?["Status"] == "Success", "GET AppVersions/All by Build: " + TestEnv.Show(byOther));
            Assert.Contains(byOther.Body.SelectTokens("$..Version"), v => (string)v == version);
        }
    }
}
