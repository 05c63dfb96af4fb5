using System;
using System.Collections.Generic;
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
        // to the queue; the running sender (004) publishes the deployment's update on the SNS topic (moto_server, read
        // back through a queue subscribed to it); one with a wrong signature is refused.
        [Fact]
        public async Task SignedWebhookQueuesTheOtaEvent()
        {
            string queue = "ota-" + Guid.NewGuid().ToString("N");
            Moto("sqs", "Action=CreateQueue&QueueName=" + queue);
            Moto("sns", "Action=Subscribe&Protocol=sqs&TopicArn=arn:aws:sns:us-east-1:123456789012:telmevo-alratec&Endpoint=arn:aws:sqs:us-east-1:123456789012:" + queue);
            var body = new JObject { ["event"] = "app_deployment_created", ["data"] = new JObject { ["id"] = Guid.NewGuid().ToString("N") } };

            using (var sender = TestEnv.StartProgram("out/notif/IncidentReporter.NotificationSender.exe"))
            {
                var sent = await Post(body, Sign(body, "local-capawesome-webhook-secret"));
                Assert.True((string)sent["Status"] == "Success", "POST capawesome-webhook: " + sent);

                Func<bool> published = () => Moto("sqs", "Action=ReceiveMessage&QueueUrl=http://127.0.0.1:8087/123456789012/" + queue).Contains("OTA Update Available");
                // The sender first works through the events that earlier tests left on the API's queue.
                bool onTopic = false;
                for (var deadline = DateTime.UtcNow.AddSeconds(480); DateTime.UtcNow < deadline && !(onTopic = published());) await Task.Delay(500);
                Assert.True(onTopic, "no OTA update on the SNS topic:\n" + sender.Output.Substring(Math.Max(0, sender.Output.Length - 3000)));
            }

            var forged = await Post(body, Sign(body, "another-secret"));
            Assert.Equal("Error", (string)forged["Status"]);
        }

        // A query (form) request to moto_server, which tells the service from the credential scope.
        static string Moto(string service, string form)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8087/") { Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded") };
                request.Headers.TryAddWithoutValidation("Authorization", "AWS4-HMAC-SHA256 Credential=testing/20260101/us-east-1/" + service + "/aws4_request, SignedHeaders=host, Signature=0");
                return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            }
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
