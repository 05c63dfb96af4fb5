/*
 * Tests the organisation's report templates, keyed by module and category. One template is added
 * for a new module and category 4 and then changed. It is found by module through the search
 * route. A duplicate key and a missing module are each refused with body Status "Fail".
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class JsReportTemplatesTests
    {
        // An organisation names the report template of a module's category: it is added, found by search and changed;
        // a second template for the same module and category, or one without a module, is refused.
        [Fact]
        public async Task TemplateIsAddedFoundAndChanged()
        {
            var user = OrgSetupSession.Create();
            int moduleId = ModulesTestData.NewModule("Report Module");
            string root = "Organisations/" + user.OrgId + "/JsReportTemplates";

            // The HTTP status must be 200 and the body Status "Success". The returned Data.Id
            // addresses the PUT.
            var added = await TestEnv.CallApi(HttpMethod.Post, root,
                new { ModuleId = moduleId, CategoryId = 4, TemplateName = "Talk sheet", TemplateId = "talk-sheet", TemplateVersion = 1, FileExtension = "pdf", Status = 1 }, user.Token);
            Assert.True(added.Status == 200 && (string)added.Body["Status"] == "Success", "POST JsReportTemplates: " + TestEnv.Show(added));
            int id = (int)added.Body["Data"]["Id"];

            // Same ModuleId and CategoryId 4 as the first template, so the pair is taken.
            var again = await TestEnv.CallApi(HttpMethod.Post, root, new { ModuleId = moduleId, CategoryId = 4, TemplateName = "Other", TemplateId = "other", Status = 1 }, user.Token);
            Assert.Equal("Fail", (string)again.Body["Status"]);

            // The PUT carries no ModuleId or CategoryId, only the template's own fields.
            var changed = await TestEnv.CallApi(HttpMethod.Put, root + "/" + id,
                new { TemplateName = "Talk sheet v2", TemplateId = "talk-sheet", TemplateVersion = 2, FileExtension = "pdf", Status = 1 }, user.Token);
            Assert.True((string)changed.Body["Status"] == "Success", "PUT JsReportTemplates: " + TestEnv.Show(changed));

            var found = await TestEnv.CallApi(HttpMethod.Post, root + "/Search", new { ModuleId = moduleId }, user.Token);
            Assert.True(found.Status == 200, "POST Search: " + TestEnv.Show(found));
            // Only one template was accepted for this module, so [0] is the changed one with name
            // v2 and version 2.
            var template = found.Body["Data"]["Templates"][0];
            Assert.Equal("Talk sheet v2", (string)template["TemplateName"]);
            Assert.Equal(2, (int)template["TemplateVersion"]);

            // ModuleId 0 with no other fields is refused.
            var noModule = await TestEnv.CallApi(HttpMethod.Post, root, new { ModuleId = 0, CategoryId = 4 }, user.Token);
            Assert.Equal("Fail", (string)noModule.Body["Status"]);
        }
    }
}
