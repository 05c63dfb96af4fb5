/*
 * Walks one PPE item through its life against the running API, with each step taking ids from
 * earlier responses. The item id comes from the create, the issued status id from the status list,
 * the issue id from the issue, and the issued-item id from the issue listing. The return and
 * history calls need that issue and that issued-item id. The export is checked by finding its file
 * under out/site in the test root. The nameless create and the delete come last, and the delete is
 * followed by a read that must report the item as not found.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PPETests
    {
        // A PPE item is created on a site, read, listed and changed; the organisation's issuance statuses are set up on first
        // read; the item is issued to a worker, the issue read, listed, returned (in its history), exported to a file and shown in the worker's
        // holdings; the item is deleted and then not found; an item without a name is refused.
        [Fact]
        public async Task ItemIsIssuedReturnedAndDeleted()
        {
            // SiteA is the site used by every item and issue below.
            var s = OrgSetupSession.Create("PPE Issuance");
            string org = "Organisations/" + s.OrgId;

            // ReturnPeriod is sent as a nested object with Months 6, and SiteIds as a one-element
            // array.
            var created = await TestEnv.CallApi(HttpMethod.Post, org + "/PPEItems", new { ItemName = "Helmet", PPEItemDescription = "Class E", ReturnPeriod = new { Months = 6 }, SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST PPEItems: " + TestEnv.Show(created));
            int itemId = (int)created.Body["Data"]["PPEItemId"];

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/PPEItems/" + itemId, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET PPEItems/{id}: " + TestEnv.Show(read));
            Assert.Contains("Helmet", read.Body.ToString());

            // PageNumber is 0 here and in the issue listings below. The checks only look for the
            // text anywhere in the body, not at a given position.
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/PPEItem/All", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST PPEItem/All: " + TestEnv.Show(list));
            Assert.Contains("Helmet", list.Body.ToString());

            var changed = await TestEnv.CallApi(HttpMethod.Put, org + "/PPEItems/" + itemId, new { ItemName = "Safety helmet", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT PPEItems/{id}: " + TestEnv.Show(changed));
            Assert.Contains("Safety helmet", (await TestEnv.CallApi(HttpMethod.Get, org + "/PPEItems/" + itemId, null, s.Token)).Body.ToString());

            var statuses = await TestEnv.CallApi(HttpMethod.Get, org + "/PPEStatus", null, s.Token);
            Assert.True((string)statuses.Body?["Status"] == "Success", "GET PPEStatus: " + TestEnv.Show(statuses));
            // The statuses are a flat array under Data. The one at Position 1 is the status used
            // to issue, and First throws if no status has that position.
            int issuedStatusId = (int)statuses.Body["Data"].First(t => (int)t["Position"] == 1)["Id"];

            var issued = await TestEnv.CallApi(HttpMethod.Post, org + "/PPEIssue", new { SiteId = s.SiteA, IssuedTo = s.UserId, PpeIssuanceStatusId = issuedStatusId, PPEItems = new[] { new { PPEItemId = itemId, PPEItemComment = "size M" } } }, s.Token);
            Assert.True((string)issued.Body?["Status"] == "Success", "POST PPEIssue: " + TestEnv.Show(issued));
            int issueId = (int)issued.Body["Data"]["PPEIssueId"];

            var issue = await TestEnv.CallApi(HttpMethod.Get, org + "/PPEIssues/" + issueId, null, s.Token);
            Assert.True((string)issue.Body?["Status"] == "Success", "GET PPEIssues/{id}: " + TestEnv.Show(issue));
            Assert.Equal("Issued", (string)issue.Body["Data"]["PpeStatusName"]);

            var issues = await TestEnv.CallApi(HttpMethod.Post, org + "/PPEIssues", new { PageNumber = 0, PageLimit = 10 }, s.Token);
            Assert.True((string)issues.Body?["Status"] == "Success", "POST PPEIssues: " + TestEnv.Show(issues));
            Assert.Contains("size M", issues.Body.ToString());
            // SelectToken throws when more than one token matches $..PPEIssuedItemId, so the
            // listing must hold exactly one issued item.
            int issuedItemId = (int)issues.Body.SelectToken("$..PPEIssuedItemId");

            // The return reuses the issued status id and marks the issued line with ReturnedStatus
            // 1. PPEIssuedItemId names the line, and the item id is sent with it.
            var returned = await TestEnv.CallApi(HttpMethod.Put, org + "/PPEIssues/" + issueId + "/Items",
                new { PpeIssuanceStatusId = issuedStatusId, PPEItems = new[] { new { PPEIssuedItemId = issuedItemId, PPEItemId = itemId, PPEItemComments = "back in stock", ReturnedStatus = 1 } } }, s.Token);
            Assert.True((string)returned.Body?["Status"] == "Success", "PUT PPEIssues/{id}/Items: " + TestEnv.Show(returned));
            Assert.Contains("back in stock", (await TestEnv.CallApi(HttpMethod.Post, org + "/PPEIssues", new { PageNumber = 0, PageLimit = 10 }, s.Token)).Body.ToString());

            var history = await TestEnv.CallApi(HttpMethod.Get, org + "/PPEIssues/" + issueId + "/History", null, s.Token);
            // The history entry is matched as a literal sentence, so any change to its wording
            // breaks this check.
            Assert.Contains("Issued 1 PPE item.", history.Body.ToString());

            var exported = await TestEnv.CallApi(HttpMethod.Post, org + "/PPEIssues/Export", new { }, s.Token);
            Assert.True((string)exported.Body?["Status"] == "Success", "POST PPEIssues/Export: " + TestEnv.Show(exported));
            // FilePath is taken from any depth of the response and combined with out/site under
            // the test root, where the export is expected on disk.
            string file = (string)exported.Body.SelectToken("$..FilePath");
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", file)), "no exported file " + file);

            var holdings = await TestEnv.CallApi(HttpMethod.Get, org + "/Users/" + s.UserId + "/PPEHoldings", null, s.Token);
            Assert.True((string)holdings.Body?["Status"] == "Success", "GET PPEHoldings: " + TestEnv.Show(holdings));
            Assert.Contains("Safety helmet", holdings.Body.ToString());

            // A name that is a single space must be refused like an empty one.
            var nameless = await TestEnv.CallApi(HttpMethod.Post, org + "/PPEItems", new { ItemName = " ", SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.Equal(400, nameless.Status);
            // EndsWith lets the first error key carry a prefix before ItemName.
            Assert.EndsWith("ItemName", (string)nameless.Body["Errors"][0]["Key"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, org + "/PPEItems/" + itemId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE PPEItems/{id}: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, org + "/PPEItems/" + itemId, null, s.Token);
            // The read after the delete is checked by its exact Message text.
            Assert.Equal("PPE item not found.", (string)gone.Body?["Message"]);
        }
    }
}
