/*
 * Exercises the organisation's chatbot routes with two queries, the chat history, a presentation
 * export and a blank query. The answers checked come from the assistant server that the API calls.
 * TestEnv.StandInRequests exposes the requests that this server received.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class BrirovelChatbotTests
    {
        // A signed-in user asks the Brirovel assistant (the stand-in server) two questions, finds both in the chat history,
        // and has a presentation of the organisation's week made and saved as a file; an empty question is refused.
        [Fact]
        public async Task UserChatsAndGetsAPresentation()
        {
            var s = OrgSetupSession.Create("Brirovel Chatbot");
            string path = "Organisations/" + s.OrgId + "/BrirovelChatbot";

            var first = await TestEnv.CallApi(HttpMethod.Post, path + "/Query", new { Query = "How many open permits are there?" }, s.Token);
            Assert.True((string)first.Body?["Status"] == "Success", "POST Query: " + TestEnv.Show(first));
            // The first answer echoes the question back.
            Assert.Contains("How many open permits are there?", (string)first.Body["Data"]["Response"]);
            var second = await TestEnv.CallApi(HttpMethod.Post, path + "/Query", new { Query = "And closed ones?" }, s.Token);
            // The second answer mentions one earlier turn, which shows that the first query was
            // passed along as history.
            Assert.Contains("1 earlier turns", (string)second.Body?["Data"]?["Response"]);

            var history = await TestEnv.CallApi(HttpMethod.Get, path + "/ChatHistory", null, s.Token);
            Assert.True((string)history.Body?["Status"] == "Success", "GET ChatHistory: " + TestEnv.Show(history));
            // The history comes back newest first.
            Assert.Equal(new[] { "And closed ones?", "How many open permits are there?" }, history.Body["Data"].Select(x => (string)x["Query"]).ToArray());

            var presentation = await TestEnv.CallApi(HttpMethod.Post, path + "/Presentation", new { FromDate = "2026-03-01", ToDate = "2026-03-07" }, s.Token);
            // This route answers with a bare JSON string holding a file path, not the usual Status
            // and Data envelope.
            string file = presentation.Body?.Type == JTokenType.String ? (string)presentation.Body : null;
            Assert.True(presentation.Status == 200 && file != null && File.Exists(file), "POST Presentation: " + TestEnv.Show(presentation));
            Assert.StartsWith("%PDF", File.ReadAllText(file));
            // The recorded request to the presentation path must carry the requested end date.
            Assert.Contains(TestEnv.StandInRequests(), r => (string)r["path"] == "/brirovel/presentation" && r.ToString().Contains("2026-03-07"));

            var empty = await TestEnv.CallApi(HttpMethod.Post, path + "/Query", new { Query = " " }, s.Token);
            // A query made only of whitespace must not succeed.
            Assert.NotEqual("Success", (string)empty.Body?["Status"]);
        }
    }
}
