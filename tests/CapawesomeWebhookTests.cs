using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class CapawesomeWebhookTests
    {
        // A live-update webhook signed with the site's CAPAWESOME_WEBHOOK_SECRET hands an OTA_UPDATE_NOTIFICATION event
        // with its deployment to the queue; one with a wrong signature is refused.
        [Fact]
        public async Task SignedWebhookQueuesTheOtaEvent()
        {
            string deployment = Guid.NewGuid().ToString("N");
            var body = new JObject { ["event"] = "app-deployment-created", ["data"] = new JObject { ["id"] = deployment } };

            var sent = await Post(body, Sign(body, "local-capawesome-webhook-secret"));
            Assert.True((string)sent["Status"] == "Success", "POST capawesome-webhook: " + sent);

            string spool = Path.Combine(Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR") ?? "/tmp/nsq-spool", "notifications");
            bool queued = Directory.Exists(spool) && Directory.EnumerateFiles(spool, "*.msg", SearchOption.AllDirectories)
                .Any(f => { try { string m = File.ReadAllText(f); return m.Contains(deployment) && m.Contains("OTA_UPDATE_NOTIFICATION"); } catch (IOException) { return false; } });
            Assert.True(queued, "no OTA_UPDATE_NOTIFICATION event with the deployment under " + spool);

            var forged = await Post(body, Sign(body, "another-secret"));
            Assert.Equal("Error", (string)forged["Status"]);
        }

        static async Task<JToken> Post(JObject body, string signature)
        {
            var answer = await TestEnv.CallApi(HttpMethod.Post, "capawesome-webhook", body, null, new Dictionary<string, string> { ["x-signature"] = signature });
            return answer.Body;
        }

        // The signature of the body exactly as CallApi sends it.
        static string Sign(JObject body, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)))).Replace("-", "").ToLower();
        }
    }
}
