/*
 * Posts a suggestion, without a token, to an organisation the test inserts itself into MySQL. It
 * checks the stored row in suggestions and a spooled message holding the suggestion text, and a
 * body without a phone number must not succeed. No OrgSetupSession is used, so the organisation
 * has nothing else set up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SuggestionsTests
    {
        // A suggestion is sent without signing in (the route carries no access check): it is stored and handed to the
        // queue as a SUGGESTION_REQUEST event; one without a phone number is refused.
        [Fact]
        public async Task SuggestionIsStoredAndQueued()
        {
            int orgId;
            using (var db = TestEnv.OpenDb())
                orgId = Convert.ToInt32(new MySqlCommand("INSERT INTO organisations (organisation_name, sub_domain, status) VALUES ('Suggestions Org', 'suggestions-org', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());

            // A full Guid makes the text distinct, so finding it in a spool file ties the message
            // to this request.
            string text = "Light the yard " + Guid.NewGuid().ToString("N");
            var sent = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions",
                new { Name = "Ann", PhoneNumber = "+15550001", Department = "Ops", Site = "North", Suggestion = text });
            // Both the 200 status code and the Success field are required.
            Assert.True(sent.Status == 200 && (string)sent.Body["Status"] == "Success", "POST Suggestions: " + TestEnv.Show(sent));
            int id = (int)sent.Body["Data"]["SuggestionId"];

            using (var db = TestEnv.OpenDb())
                Assert.Equal(text, (string)new MySqlCommand("SELECT suggestion FROM suggestions WHERE id = " + id, db).ExecuteScalar());

            // Same spool search as for the HIRA invitation, but matched on the text alone; the
            // event name appears only in the failure message.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { return File.ReadAllText(f).Contains(text); } catch (IOException) { return false; } });
            Assert.True(queued, "no SUGGESTION_REQUEST event with the suggestion under " + spool);

            // Name and suggestion are sent without a phone number; only a non-Success Status is
            // required.
            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions", new { Name = "Ann", Suggestion = "no phone" });
            Assert.NotEqual("Success", (string)refused.Body["Status"]);
        }
    }
}
