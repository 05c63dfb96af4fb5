/*
 * Sets up a brand-new organisation through the routes a customer would use, then creates one
 * record in each of five modules. OrgSetupSession.SignUp registers the organisation and its sites.
 * The test then writes a paid licence into MySQL and switches the modules on by id from
 * AccessControl/Modules. Before each record it creates what that module needs: a department, a
 * division, types and categories, an Audit V2 workflow, and a permit record-number format. The
 * post helper fails on any non-Success answer and returns Data, so a broken step stops the test at
 * its route.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SignUpSetupTests
    {
        // A new customer signs up (POST Register, its sites through POST IncidentLocations: OrgSetupSession), switches its
        // modules on (PUT Dashboard/UpdateOrganisation) and sets them up through their routes alone; then a ticket, a HIRA,
        // a MOC request, an Audit V2 record and a work permit are created. The test writes only the licence a paid order gives.
        [Fact]
        public async Task NewOrganisationCreatesItsFirstRecords()
        {
            string[] names = { "Tickets", "HIRA", "MOC", "Work Permit", "Audit Management", "Audit V2", "Setup", "Departments" };
            string name = "First Records " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // "Organisations" is passed to SignUp alongside names but is not switched on below,
            // since modules is filtered by names only.
            var s = OrgSetupSession.SignUp(name, names.Concat(new[] { "Organisations" }).ToArray());
            // One batch creates a package with one feature row and raises an invoice running from
            // yesterday to thirty days ahead. @p keeps the package id because LAST_INSERT_ID
            // changes after the invoice insert. The final UPDATE then takes the invoice id.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO packages (name) VALUES ('Paid " + s.OrgId + "'); SET @p = LAST_INSERT_ID(); "
                    + "INSERT INTO package_features (package_id, feature_id, feature_threshold, enabled) VALUES (@p, 3, '10', 1); "
                    + "INSERT INTO invoices (organisation_id, package_id, start_date, end_date, status) VALUES (" + s.OrgId + ", @p, UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1); "
                    + "UPDATE organisations SET invoice_id = LAST_INSERT_ID() WHERE id = " + s.OrgId, db).ExecuteNonQuery();
            string org = "Organisations/" + s.OrgId + "/";
            // Asserts Success for the route and returns only the Data token, for every step whose
            // answer is needed or must succeed.
            Func<string, object, Task<JToken>> post = async (route, body) =>
            {
                var answer = await TestEnv.CallApi(HttpMethod.Post, route, body, s.Token);
                Assert.True((string)answer.Body?["Status"] == "Success", "POST " + route + ": " + TestEnv.Show(answer));
                return answer.Body["Data"];
            };

            // Collects every object with a Name anywhere in the answer, keeps those in names, and
            // takes the first Id per name. A module listed twice therefore does not make
            // ToDictionary throw on a duplicate key.
            var modules = (await TestEnv.CallApi(HttpMethod.Get, "AccessControl/Modules", null, s.Token)).Body.SelectTokens("$..[?(@.Name)]")
                .Where(m => names.Contains((string)m["Name"])).GroupBy(m => (string)m["Name"]).ToDictionary(g => g.Key, g => (int)g.First()["Id"]);
            // Each wanted module is sent with IsVisible 1, and the session user is the only owner.
            var switched = await TestEnv.CallApi(HttpMethod.Put, "Dashboard/UpdateOrganisation/" + s.OrgId, new
            {
                Id = s.OrgId, OrganisationName = name, OwnerIds = new[] { s.UserId },
                Modules = modules.Select(m => new { Id = m.Value, ModuleName = m.Key, IsVisible = 1 })
            }, s.Token);
            Assert.True((string)switched.Body?["Status"] == "Success", "PUT Dashboard/UpdateOrganisation: " + TestEnv.Show(switched));
            // SelectToken("$..Id") takes the one Id in the answer wherever it sits; Newtonsoft
            // throws if the path matches more than one.
            int department = (int)(await post(org + "Department", new { DepartmentName = "Operations", SiteIds = new[] { s.SiteA } })).SelectToken("$..Id");
            var checks = JObject.Parse("{\"Sections\":[{\"SectionId\":1,\"SectionName\":\"Main\",\"Checks\":[{\"Id\":\"c1\",\"Check\":\"Description\",\"Type\":\"text\",\"Value\":\"ok\"}]}]}");

            // A ticket needs a division, which is also created on site A.
            int division = (int)(await post(org + "Divisions", new { DivisionName = "Spills", Sites = new[] { s.SiteA } })).SelectToken("$..Id");
            await post(org + "Tickets", new { DivisionId = division, LocationId = s.SiteA, IncidentDescription = "Oil on the floor" });

            int hiraType = (int)(await post(org + "RiskAssessmentType", new { Name = "Work at height", SiteIds = new[] { s.SiteA }, RiskScoreMaxLimit = 25, Configuration = new { Sections = new object[0] } }))["Id"];
            var hiraStatuses = (await TestEnv.CallApi(HttpMethod.Get, org + "RiskAssessment/Statuses", null, s.Token)).Body;
            // No HIRA statuses are inserted here; the first Id the service lists is used, and
            // First() throws if sign-up left none.
            int hiraStatus = (int)hiraStatuses.SelectTokens("$..Id").First();
            // The HIRA create goes as multipart with the JSON in the Request field. The cast makes
            // the body a content factory rather than an object to serialise.
            await post(org + "RiskAssessment", (Func<HttpContent>)(() => new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(new
                { Title = "Roof works", RiskAssessmentTypeId = hiraType, SiteId = s.SiteA, RiskAssessmentStatusId = hiraStatus, RevisionNumber = 1 })), "Request" } }));

            // This answer names its id categoryId in lower camel case, unlike the other answers.
            int mocType = (int)(await post(org + "ManagementOfChange/Category", new { CategoryName = "Plant change", SiteIds = new[] { s.SiteA }, Configuration = new { Sections = new object[0] } }))["categoryId"];
            var mocStatuses = (await TestEnv.CallApi(HttpMethod.Get, org + "ManagementOfChange/Statuses", null, s.Token)).Body;
            await post(org + "ManagementOfChange", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = department, CategoryId = mocType, MocStatusId = (int)mocStatuses.SelectTokens("$..Id").First(),
                MocChecks = new { Sections = new object[0] }, Description = "New feed pump", DueDate = DateTime.UtcNow.AddDays(10), Approvers = new[] { new { UserId = s.UserId, Sequence = 0, ApproverLevel = 0 } }
            });

            // Audit V2 routes sit under the module's id, looked up by name from the modules
            // switched on above.
            string audit = org + "Modules/" + modules["Audit V2"] + "/";
            int auditType = (int)(await post(audit + "Categories", new { Name = "Site walk", SiteIds = new[] { s.SiteA }, Configuration = new { Sections = new object[0] } })).SelectToken("$..Id");
            await post(audit + "Workflows/States/Types", new { Names = new[] { "Open" } });
            // The only transition goes from no state to Open on the Create trigger, which the
            // record's StartTrigger names; the state type must exist first.
            await post(audit + "Workflows", new { Transitions = new[] { new { FromStateName = (string)null, ToStateName = "Open", TriggerName = "Create", TriggerDisplayName = "Create", TransitionType = 1, ActorRules = new object[0] } } });
            await post(org + "AuditV2", new { SiteId = s.SiteA, CategoryId = auditType, StartTrigger = "Create", Checks = checks });
            // The work permit's record-number format has no generator: the product's staff set it (admin portal, PUT PageFlags).
            await s.AddPageFlagAsStaff(JObject.Parse("{\"WorkPermitUIDFormatOptions\":{\"Attributes\":[\"WP_SSC\",\"CurrentYear\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}"));
            int permitType = (int)(await post(org + "WorkPermit/Category", new { CategoryName = "Hot Work", SiteIds = new[] { s.SiteA } }))["categoryId"];
            var permitStatuses = (await TestEnv.CallApi(HttpMethod.Get, org + "WorkPermit/Statuses", null, s.Token)).Body;
            await post(org + "WorkPermit", new
            {
                OrganisationId = s.OrgId, SiteId = s.SiteA, DepartmentId = department, CategoryIds = new[] { permitType }, WorkPermitStatusId = (int)permitStatuses.SelectTokens("$..Id").Skip(1).First(),
                Location = "Boiler room", Description = "Weld the header", StartDate = "2026-12-15", EndDate = "2026-12-15", StartTime = "08:00:00", EndTime = "17:00:00",
                Approvers = new[] { new { UserId = s.UserId, ApproverLevel = 0, Sequence = 0 } }, Checks = checks
            });
        }
    }
}
