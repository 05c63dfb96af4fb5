using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class WhatsAppTests
    {
        // A consent request for a permit's users is handed to the queue as ASK_USER_CONSENT; the running sender (004)
        // sends it to the user through Twilio's messages endpoint (the stand-in) and keeps the conversation under the
        // message's SID; a WhatsApp "Yes" that answers that message is recorded on the conversation; a reply that Twilio
        // did not sign, a reply to no known message, or a request without a permit, is refused. The consent route takes a signed-in user's token.
        [Fact]
        public async Task ConsentIsAskedAndTheAnswerRecorded()
        {
            string ptwUid = "PTW-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int ptwId = new Random().Next(100000, 999999), userInvolvedId;
            string mobile = "555" + (DateTime.UtcNow.Ticks % 10000000).ToString("D7");
            // The permit's worker (a permit's own route keeps it; the consent route is the job here).
            using (var db = TestEnv.OpenDb())
                userInvolvedId = Convert.ToInt32(new MySqlCommand("INSERT INTO ptw_users_involved (ptw_id, worker_name, country_code, mobile_number, status) VALUES (" + ptwId + ", 'Wes Worker', '+1', '" + mobile + "', 1); SELECT LAST_INSERT_ID();", db).ExecuteScalar());

            string token = OrgSetupSession.Create().Token, sid;
            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                var asked = await TestEnv.CallApi(HttpMethod.Post, "api/whatsapp/send-consent", new { UserInvolvedIds = new[] { userInvolvedId }, PtwId = ptwId, PtwUid = ptwUid, JobType = "Hot work", Site = "North" }, token);
                Assert.True((string)asked.Body?["Status"] == "Success", "POST send-consent: " + TestEnv.Show(asked));

                Func<string> stored = () => { using (var db = TestEnv.OpenDb()) return (string)new MySqlCommand("SELECT message_sid FROM conversations WHERE ptw_id = " + ptwId, db).ExecuteScalar(); };
                // The sender first works through the events that earlier tests left on the API's queue.
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && stored() == null;) await Task.Delay(500);
                sid = stored();
                Assert.True(sid != null && TestEnv.StandInRequests().Any(r => ((string)r["path"]).StartsWith("/twilio/") && ((string)r["body"]).Contains(mobile) && ((string)r["body"]).Contains(ptwUid)),
                    "no Twilio consent message and conversation for " + ptwUid + ":\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }

            // A reply that Twilio did not sign (no X-Twilio-Signature) records nothing.
            Assert.NotEqual("Success", (string)(await Reply(sid, "No", null)).Body?["Status"]);
            var answered = await Reply(sid, "Yes");
            Assert.True((string)answered.Body?["Status"] == "Success", "POST receive-message: " + TestEnv.Show(answered));
            using (var db = TestEnv.OpenDb())
                Assert.Equal("1", Convert.ToString(new MySqlCommand("SELECT user_response FROM conversations WHERE ptw_id = " + ptwId, db).ExecuteScalar()));

            Assert.NotEqual("Success", (string)(await Reply("SM-unknown-" + sid, "Yes")).Body?["Status"]);
            Assert.NotEqual("Success", (string)(await TestEnv.CallApi(HttpMethod.Post, "api/whatsapp/send-consent", new { PtwUid = ptwUid }, token)).Body?["Status"]);
        }

        // Twilio's reply form, signed as Twilio signs it: X-Twilio-Signature, the HMAC-SHA1 of the URL and the fields in
        // name order under the account's auth token (the site's TWILIO_AUTH_TOKEN); a null token sends it unsigned.
        static Task<(int Status, Newtonsoft.Json.Linq.JToken Body)> Reply(string repliedSid, string text, string authToken = "local-twilio-token")
        {
            var fields = new Dictionary<string, string> { ["OriginalRepliedMessageSid"] = repliedSid, ["ButtonText"] = text, ["From"] = "whatsapp:+15550001" };
            Func<HttpContent> form = () => new FormUrlEncodedContent(fields);
            var headers = new Dictionary<string, string>();
            if (authToken != null)
                using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(authToken)))
                    headers["X-Twilio-Signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(TestEnv.ApiBase + "api/whatsapp/receive-message"
                        + string.Concat(fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value)))));
            return TestEnv.CallApi(HttpMethod.Post, "api/whatsapp/receive-message", form, null, headers);
        }
    }
}
