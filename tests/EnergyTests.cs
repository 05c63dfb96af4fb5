/*
 * Exercises the Energy type and EsgPurchases endpoints for one organisation set up with the Esg
 * module and its workflow. The database is first given short codes for the organisation and site
 * A, plus an ESG purchase number format in organisation_preferences, so the purchase's Uid can be
 * predicted exactly. The type created here supplies MaterialTypeId for the purchase. The
 * purchase's Id then drives the read, the closing PUT, the history and the 404 check, so each step
 * depends on the one before it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class EnergyTests
    {
        // An energy type is created for a site (a second of the same name and one without a name are refused), listed,
        // changed and read; an ESG purchase of it is recorded through the module's workflow (Create) with a number of
        // the organisation's format, read, listed, closed by an update with a comment that its history shows, and an
        // unknown purchase answers 404.
        [Fact]
        public async Task EnergyTypeAndPurchaseAreRecorded()
        {
            var s = OrgSetupSession.Create("Esg");
            // Adds the Esg workflow to the session before any purchase exists; the purchase below
            // starts it with the Create trigger.
            WorkflowRecordJob.AddWorkflow(s, "Esg");
            // The organisation's existing preferences row is deleted before the insert, which
            // leaves exactly one row. The format has four attributes joined by a slash, which is
            // why the expected Uid below has four slash-separated parts.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE organisations SET short_code = 'GRN' WHERE id = " + s.OrgId + "; UPDATE incident_locations SET short_code = 'N1' WHERE id = " + s.SiteA + "; " +
                                 "DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (" + s.OrgId + ", " +
                                 "'[{\"EsgPurchaseUIDFormatOptions\":{\"Attributes\":[\"ES_SSC\",\"OrganisationShortCode\",\"SiteShortCode\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]', '[]')", db).ExecuteNonQuery();
            string org = "Organisations/" + s.OrgId;

            var type = await TestEnv.CallApi(HttpMethod.Post, org + "/Energy/Type", new { TypeName = "Diesel", SiteIds = new[] { s.SiteA }, Configuration = new { Unit = "litre" } }, s.Token);
            Assert.True((string)type.Body?["Status"] == "Success", "POST Energy/Type: " + TestEnv.Show(type));
            int typeId = (int)type.Body["Data"]["typeId"];
            // Posting the same name again is refused with 400, and so is an empty name on the next
            // line.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "/Energy/Type", new { TypeName = "Diesel", SiteIds = new[] { s.SiteA } }, s.Token)).Status);
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "/Energy/Type", new { TypeName = "", SiteIds = new[] { s.SiteA } }, s.Token)).Status);
            // The type list is read through a POST with a site filter and paging, and the new
            // type's id must be among its Categories.
            var types = await TestEnv.CallApi(HttpMethod.Post, org + "/Energy/Types", new { SiteId = new[] { s.SiteA }, PageNumber = 1, PageSize = 10 }, s.Token);
            Assert.Contains(types.Body["Data"]["Categories"], c => (int)c["Id"] == typeId);
            // The response to the rename is not checked; the GET after it shows both the new name
            // and that SiteIds now holds two sites.
            await TestEnv.CallApi(HttpMethod.Put, org + "/Energy/Type/" + typeId, new { TypeName = "High Speed Diesel", SiteIds = new[] { s.SiteA, s.SiteB } }, s.Token);
            var readType = await TestEnv.CallApi(HttpMethod.Get, org + "/Energy/Type/" + typeId, null, s.Token);
            Assert.Equal("High Speed Diesel", (string)readType.Body["Data"]["EnergyType"]["CategoryName"]);
            Assert.Equal(2, readType.Body["Data"]["EnergyType"]["SiteIds"].Count());

            // MaterialTypeId ties the purchase to the type created above, and StartTrigger Create
            // starts the workflow that leaves the purchase in the Open state asserted below.
            var purchase = await TestEnv.CallApi(HttpMethod.Post, org + "/EsgPurchases", new
            {
                SiteId = s.SiteA, MaterialTypeId = typeId, ObtainedFrom = "Depot", PurchaseDate = "2026-11-02T00:00:00Z",
                UnitPurchased = 400, TotalGhGEmission = 1070, AssignedTo = new[] { s.UserId }, EsgChecks = new { Invoice = "INV-1" }, StartTrigger = "Create"
            }, s.Token);
            Assert.True((string)purchase.Body?["Status"] == "Success", "POST EsgPurchases: " + TestEnv.Show(purchase));
            int purchaseId = (int)purchase.Body["Data"]["Id"];
            // GRN and N1 are the short codes written above, and 00001 is the first five-digit
            // serial for this organisation; the parts are joined by the slash separator.
            Assert.Equal("ES/GRN/N1/00001", (string)purchase.Body["Data"]["Uid"]);
            Assert.Equal("Open", (string)purchase.Body["Data"]["State"]);

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/EsgPurchases/" + purchaseId, null, s.Token);
            Assert.Equal("INV-1", (string)read.Body["Data"]["EsgPurchase"]["EsgChecks"]["Invoice"]);
            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/EsgPurchases/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.Contains(list.Body["Data"]["EsgPurchases"], p => (int)p["Id"] == purchaseId);

            // The Close trigger moves the purchase from Open to Closed, and its Comments text is
            // looked for in the history afterwards.
            var closed = await TestEnv.CallApi(HttpMethod.Put, org + "/EsgPurchases/" + purchaseId, new { SiteId = s.SiteA, MaterialTypeId = typeId, UnitPurchased = 420, Trigger = "Close", Comments = "Invoice checked" }, s.Token);
            Assert.True((string)closed.Body?["Status"] == "Success", "PUT EsgPurchases: " + TestEnv.Show(closed));
            Assert.Equal("Closed", (string)closed.Body["Data"]["State"]);
            var history = await TestEnv.CallApi(HttpMethod.Get, org + "/EsgPurchases/" + purchaseId + "/History?PageNumber=1&PageLimit=10", null, s.Token);
            Assert.Contains(history.Body.SelectTokens("$..Comments"), c => (string)c == "Invoice checked");
            // The history needs at least three Comments entries, one of which is the closing
            // comment checked just above.
            Assert.True(history.Body.SelectTokens("$..Comments").Count() >= 3, "the purchase's creation and change: " + TestEnv.Show(history));

            // An Id 100000 past the new purchase is taken to match no purchase, so the read must
            // answer 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/EsgPurchases/" + (purchaseId + 100000), null, s.Token)).Status);
        }
    }
}
