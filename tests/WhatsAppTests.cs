using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class WhatsAppTests
    {
        // A consent request for a permit's users is handed to the queue as ASK_USER_CONSENT; a WhatsApp "Yes" that
        // answers a consent message (by its SID) is recorded on that conversation; a reply to no known message, or one
        // without a permit, is refused.
        [Fact]
        public async Task ConsentIsAskedAndTheAnswerRecorded()
        {
            string ptwUid = "PTW-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int ptwId = new Random().Next(100000, 999999);
            var asked = await TestEnv.CallApi(HttpMethod.Post, "api/whatsapp/send-consent", new { UserInvolvedIds = new[] { 7 }, PtwId = ptwId, PtwUid = ptwUid, JobType = "Hot work", Site = "North" });
            Assert.True((string)asked.Body?["Status"] == "Success", "POST send-consent: " + TestEnv.Show(asked));

            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { string m = File.ReadAllText(f); return m.Contains(ptwUid) && m.Contains("ASK_USER_CONSENT"); } catch (IOException) { return false; } });
            Assert.True(queued, "no ASK_USER_CONSENT event for " + ptwUid + " under " + spool);

            string sid = "SM" + Guid.NewGuid().ToString("N");
            int conversationId;
            using (var db = TestEnv.OpenDb())
            {
                var insert = new MySqlCommand("INSERT INTO conversations (message_sid, user_involved_id, ptw_id, message_text, sent_time, message_status, status) VALUES (@sid, 7, @ptw, 'consent?', NOW(), 0, 1); SELECT LAST_INSERT_ID();", db);
                insert.Parameters.AddWithValue("@sid", sid);
                insert.Parameters.AddWithValue("@ptw", ptwId);
                conversationId = Convert.ToInt32(insert.ExecuteScalar());
            }

            var answered = await Reply(sid, "Yes");
            Assert.True((string)answered.Body?["Status"] == "Success", "POST receive-message: " + TestEnv.Show(answered));
            using (var db = TestEnv.OpenDb())
                Assert.Equal("1", Convert.ToString(new MySqlCommand("SELECT user_response FROM conversations WHERE id = " + conversationId, db).ExecuteScalar()));

            Assert.NotEqual("Success", (string)(await Reply("SM-unknown-" + sid, "Yes")).Body?["Status"]);
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Post, "api/whatsapp/send-consent", new { PtwUid = ptwUid })).Body?["Status"]);
        }

        static Task<(int Status, Newtonsoft.Json.Linq.JToken Body)> Reply(string repliedSid, string text)
        {
            Func<HttpContent> form = () => new FormUrlEncodedContent(new Dictionary<string, string> { ["OriginalRepliedMessageSid"] = repliedSid, ["ButtonText"] = text, ["From"] = "whatsapp:+15550001" });
            return TestEnv.CallApi(HttpMethod.Post, "api/whatsapp/receive-message", form);
        }
    }
}
