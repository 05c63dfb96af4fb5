/*
 * Wraps a signed-up organisation and its token for tests of workflow (V2) modules. SignUpAndIn
 * makes the account. SetUpWorkflowModule writes a module's category, site, UID format and two-step
 * workflow straight into the database. WorkflowRecordJob calls it first and then drives one record
 * through create, list, close, export and delete, ending with a refused create. Every API call
 * goes through Call, which adds the stored token, so SignUpAndIn must set OrgId and Token before
 * either method runs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// A customer who signs up through the API (POST Register makes the user and its organisation) and signs in
    /// (POST Login), with rights on the permit, asset, maintenance and precast modules (OrgSetupSession).
    /// </summary>
    public sealed class PermitsUser
    {
        /// <summary>
        /// Set only in SignUpAndIn; every SQL statement and route below reads it.
        /// </summary>
        public int OrgId { get; private set; }
        public string Token { get; private set; }

        public static async Task<PermitsUser> SignUpAndIn(string organisationName)
        {
            var s = await Task.Run(() => OrgSetupSession.SignUp(organisationName, "Precast", "Assets V2", "Breakdown Maintenance",
                "Inventory", "PMC V2", "Preventive Maintenance", "LotoDevices", "LotoExecution"));
            // Only OrgId and Token are kept from the session; the module names passed to SignUp
            // are the modules the account gets rights on.
            return new PermitsUser { OrgId = s.OrgId, Token = s.Token };
        }

        /// <summary>
        /// Sets the organisation up for a workflow (V2) module: the module, a category of it, a site, the record UID format
        /// in the page flags, and a workflow Create (start -> Open) and Close (Open -> Closed) that the State Router stand-in
        /// follows. Returns the category and site ids.
        /// </summary>
        public (int CategoryId, int SiteId) SetUpWorkflowModule(string moduleName, string uidFormatFlag, string typeCodeAttribute)
        {
            // All statements share one connection. scalar returns the first column of the first
            // row, which for an INSERT followed by SELECT LAST_INSERT_ID() is the new row's id.
            using (var db = TestEnv.OpenDb())
            {
                Func<string, object> scalar = sql => new MySqlCommand(sql, db).ExecuteScalar();
                // An existing module with this name is reused, and one is inserted only when none
                // exists, so repeated calls with one name share a single module id.
                object existing = scalar("SELECT id FROM mimeto_modules WHERE name = '" + moduleName + "' LIMIT 1");
                int moduleId = existing != null ? Convert.ToInt32(existing)
                    : Convert.ToInt32(scalar("INSERT INTO mimeto_modules (name, status) VALUES ('" + moduleName + "', 1); SELECT LAST_INSERT_ID();"));
                // Every call inserts a new General category with an empty configuration object,
                // even when one already exists for the organisation.
                int categoryId = Convert.ToInt32(scalar("INSERT INTO category_configurations (organisation_id, module_id, name, short_code, status, configuration) VALUES ("
                    + OrgId + ", " + moduleId + ", 'General', 'GEN', 1, '{}'); SELECT LAST_INSERT_ID();"));
                int siteId = OrgSetupSession.AddSite(OrgId, Token, "North Yard", "NY");
                // The short code is set because the UID format written below begins with
                // OrganisationShortCode.
                scalar("UPDATE organisations SET short_code = 'PT' WHERE id = " + OrgId);
                // Holds one entry for this module: the given flag name maps to short code, the
                // given type-code attribute, current year and a five-digit serial, joined by
                // slashes. It replaces any earlier page flags of the organisation.
                string flags = "[{\"mimetoModuleId\":" + moduleId + ",\"" + uidFormatFlag + "\":{\"Attributes\":[\"OrganisationShortCode\",\"" + typeCodeAttribute
                    + "\",\"CurrentYear\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]";
                // When no row exists it is inserted with an empty preferences array; otherwise
                // only page_flags is overwritten and the stored preferences stay.
                if (Convert.ToInt32(scalar("SELECT COUNT(*) FROM organisation_preferences WHERE org_id = " + OrgId)) == 0)
                    scalar("INSERT INTO organisation_preferences (org_id, page_flags, preferences) VALUES (" + OrgId + ", '" + flags + "', '[]')");
                else
                    scalar("UPDATE organisation_preferences SET page_flags = '" + flags + "' WHERE org_id = " + OrgId);
                // A new workflow configuration is inserted on every call, and the states and
                // transitions below all point to it.
                int configurationId = Convert.ToInt32(scalar("INSERT INTO workflow_configurations (organisation_id, module_id, status) VALUES ("
                    + OrgId + ", " + moduleId + ", 1); SELECT LAST_INSERT_ID();"));
                int open = Convert.ToInt32(scalar("INSERT INTO workflow_states (configuration_id, state_name, type_id, status) VALUES (" + configurationId + ", 'Open', 1, 1); SELECT LAST_INSERT_ID();"));
                int closed = Convert.ToInt32(scalar("INSERT INTO workflow_states (configuration_id, state_name, type_id, status) VALUES (" + configurationId + ", 'Closed', 2, 1); SELECT LAST_INSERT_ID();"));
                // Create has a NULL from-state, making it the start into Open, and Close leads
                // from Open to Closed. These trigger names must match the StartTrigger and Trigger
                // values WorkflowRecordJob sends. The trigger column is backtick-quoted because
                // TRIGGER is a MySQL reserved word.
                scalar("INSERT INTO workflow_transitions (configuration_id, from_state_id, to_state_id, `trigger`, status) VALUES (" + configurationId + ", NULL, " + open + ", 'Create', 1), ("
                    + configurationId + ", " + open + ", " + closed + ", 'Close', 1)");
                return (categoryId, siteId);
            }
        }

        /// <summary>
        /// The job of a workflow (V2) module's controller: a record is created (Create), listed, read, moved on (Close) with
        /// changed checks, exported as a list file (and, with pdf, as a PDF file of the record), deleted and then no longer
        /// found; an unknown category is refused. siteField gives the record's site in the module's request shape ("SiteId" or
        /// "SiteIds").
        /// </summary>
        public async Task WorkflowRecordJob(string route, string siteField, string moduleName, string uidFormatFlag, string typeCodeAttribute, bool pdf = false)
        {
            var (categoryId, siteId) = SetUpWorkflowModule(moduleName, uidFormatFlag, typeCodeAttribute);
            string path = "Organisations/" + OrgId + "/" + route;
            // Boxing to object lets one value fit either request shape: an array holding the site
            // id for SiteIds, the bare id otherwise.
            object site = siteField == "SiteIds" ? (object)new[] { siteId } : siteId;
            // Builds a body with one section and one check whose Description value changes between
            // the create and the close, so the read can show which request was applied.
            Func<string, JObject> checks = value => JObject.FromObject(new { Sections = new[] { new { SectionId = 1, SectionName = "Main",
                Checks = new[] { new { Id = "c1", Check = "Description", Type = "text", Value = value } } } } });
            // The text doubles as a switch: "first" puts the trigger under StartTrigger, and
            // anything else puts it under Trigger. For example, body("Close", "second") sends
            // Trigger Close with check value second.
            Func<object, string, object> body = (trigger, text) =>
            {
                var request = new JObject { [siteField] = JToken.FromObject(site), ["CategoryId"] = categoryId, ["Checks"] = checks(text) };
                request[text == "first" ? "StartTrigger" : "Trigger"] = (string)trigger;
                return request;
            };

            var created = await Call(HttpMethod.Post, path, body("Create", "first"));
            Assert.True(created.Status == 200 && (string)created.Body["Status"] == "Success", "POST " + route + ": " + TestEnv.Show(created));
            // The created id is the first property value under Data, whatever name the module
            // gives it; a non-integer first value makes the cast throw.
            int id = created.Body["Data"].Children<JProperty>().Select(p => (int)p.Value).First();

            var listed = await Call(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 50 });
            Assert.True(listed.Status == 200 && (string)listed.Body["Status"] == "Success", "POST " + route + "/All: " + TestEnv.Show(listed));
            // $.Data.*[*].Id collects ids from every array under Data, so the name of the
            // listing's property does not matter.
            Assert.Contains(listed.Body.SelectTokens("$.Data.*[*].Id"), x => (int)x == id);

            var moved = await Call(HttpMethod.Put, path + "/" + id, body("Close", "second"));
            Assert.True(moved.Status == 200 && (string)moved.Body["Status"] == "Success", "PUT " + route + ": " + TestEnv.Show(moved));
            var read = await Call(HttpMethod.Get, path + "/" + id);
            Assert.True(read.Status == 200, "GET " + route + ": " + TestEnv.Show(read));
            Assert.Contains(read.Body.SelectTokens("$.Data.Checks..Value"), v => (string)v == "second");
            // StateName is searched at any depth under Data. Closed shows that the Close
            // transition was followed.
            Assert.Contains(read.Body.SelectTokens("$.Data..StateName"), v => (string)v == "Closed");

            var exported = await Call(HttpMethod.Post, path + "/Export", new { });
            Assert.True(exported.Status == 200 && !string.IsNullOrEmpty((string)exported.Body.SelectToken("$.Data.ExportResponse.FilePath")), "POST " + route + "/Export: " + TestEnv.Show(exported));

            if (pdf)
            {
                var document = await Call(HttpMethod.Get, path + "/" + id + "/Export");
                string file = (string)document.Body.SelectToken("$.Data.ExportResponse.FilePath");
                Assert.True(document.Status == 200 && file != null, "GET " + route + "/Export: " + TestEnv.Show(document));
                // Backslashes in the returned path become forward slashes before it is joined to
                // out/site, and the file must start with %PDF, the PDF header.
                string written = System.IO.Path.Combine(TestEnv.Root, "out", "site", file.Replace('\\', '/'));
                Assert.True(System.IO.File.Exists(written) && System.IO.File.ReadAllText(written).StartsWith("%PDF"), "no PDF at " + written);
            }

            var deleted = await Call(HttpMethod.Delete, path + "/" + id);
            Assert.True(deleted.Status == 200 && (string)deleted.Body["Status"] == "Success", "DELETE " + route + ": " + TestEnv.Show(deleted));
            var gone = await Call(HttpMethod.Get, path + "/" + id);
            Assert.NotEqual("Success", (string)gone.Body["Status"]);

            // 999999 serves as a category id the organisation does not have. The request carries
            // no Checks, and only a status other than Success is required.
            var refused = await Call(HttpMethod.Post, path, new JObject { [siteField] = JToken.FromObject(site), ["CategoryId"] = 999999, ["StartTrigger"] = "Create" });
            Assert.NotEqual("Success", (string)refused.Body["Status"]);
        }

        public Task<(int Status, JToken Body)> Call(HttpMethod method, string path, object body = null)
        {
            // Sends the request with this user's token and returns the status code and parsed body
            // that TestEnv.CallApi gives back.
            return TestEnv.CallApi(method, path, body, Token);
        }
    }
}
