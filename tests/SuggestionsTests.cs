/*
 * Checks the suggestions route end to end: a signed-in member posts a suggestion, the stored text
 * is read back from the database and looked for in the queue's spool files, then three requests
 * are sent that must be refused.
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
        // A member of the organisation sends a suggestion: it is stored and handed to the queue as a SUGGESTION_REQUEST
        // event; one without a phone number is refused, and so is one sent without signing in or by a user of another
        // organisation.
        [Fact]
        public async Task SuggestionIsStoredAndQueued()
        {
            var s = OrgSetupSession.Create();
            int orgId = s.OrgId;

            // The GUID makes the text unique, so a match in the database or the spool belongs to
            // this request and not to an earlier run.
            string text = "Light the yard " + Guid.NewGuid().ToString("N");
            var sent = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions",
                new { Name = "Ann", PhoneNumber = "+15550001", Department = "Ops", Site = "North", Suggestion = text }, s.Token);
            Assert.True(sent.Status == 200 && (string)sent.Body["Status"] == "Success", "POST Suggestions: " + TestEnv.Show(sent));
            int id = (int)sent.Body["Data"]["SuggestionId"];

            using (var db = TestEnv.OpenDb())
                Assert.Equal(text, (string)new MySqlCommand("SELECT suggestion FROM suggestions WHERE id = " + id, db).ExecuteScalar());

            // The spool root comes from NSQ_SPOOL_DIR, or /tmp/nsq-spool when it is unset; the
            // notifications topic folder is searched with all its subfolders.
            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            // A missing spool folder means nothing was queued, and a file that throws IOException
            // while being read counts as no match.
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { return File.ReadAllText(f).Contains(text); } catch (IOException) { return false; } });
            Assert.True(queued, "no SUGGESTION_REQUEST event with the suggestion under " + spool);

            var refused = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions", new { Name = "Ann", Suggestion = "no phone" }, s.Token);
            Assert.NotEqual("Success", (string)refused.Body["Status"]);

            var full = new { Name = "Ann", PhoneNumber = "+15550001", Suggestion = "unsigned" };
            // No token is given, so the request carries no Authorization header.
            var anonymous = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions", full);
            Assert.NotEqual("Success", (string)anonymous.Body?["Status"]);
            // A new organisation's owner holds a valid token with no membership in this
            // organisation, so the answer must be 403.
            var foreign = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + orgId + "/Suggestions", full, OrgSetupSession.Create().Token);
            Assert.Equal(403, foreign.Status);
        }
    }
}
