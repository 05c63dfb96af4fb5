using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NotificationSenderTests
    {
        /// <summary>
        /// The OTP event, published on the OTP topic the way the API's UsersBLL.AddOTPEventToQueue publishes it, is
        /// taken by the running notification sender (004) and sent as an SMS through the notification gateway stand-in.
        /// </summary>
        [Fact]
        public void OtpEventIsSentThroughTheGateway()
        {
            const string exe = "out/notif/IncidentReporter.NotificationSender.exe";
            string topic = XDocument.Load(Path.Combine(TestEnv.Root, exe + ".config")).Descendants("add")
                .First(a => (string)a.Attribute("key") == "OTP_NOTIFICATIONS_TOPIC_NAME").Attribute("value").Value;
            string mobileNumber = "+1555" + (DateTime.UtcNow.Ticks % 10000000).ToString("D7");
            string otp = (DateTime.UtcNow.Ticks / 7 % 1000000).ToString("D6");

            // A queue folder of this test's own (the sender started below inherits it), so no other sender on the
            // machine takes the message.
            string spool = Environment.GetEnvironmentVariable("NSQ_SPOOL_DIR");
            Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", Path.Combine(TestEnv.Root, ".run", "nsq-spool-test"));
            try
            {
            using (var sender = TestEnv.StartProgram(exe))
            {
                var producer = new NsqSharp.Producer("127.0.0.1:4150");
                producer.Publish(topic, JsonConvert.SerializeObject(new
                {
                    EventName = "SEND_OTP",
                    EventArgs = new[] { new { Key = "MobileNumber", Value = mobileNumber }, new { Key = "OTP", Value = otp } },
                }));
                producer.Stop();

                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline && !SentToGateway(mobileNumber, otp))
                    Thread.Sleep(500);

                string log = sender.Output;
                Assert.True(SentToGateway(mobileNumber, otp), "no gateway request with the OTP; sender output:\n" +
                    (log.Length > 3000 ? log.Substring(log.Length - 3000) : log));
            }
            }
            finally { Environment.SetEnvironmentVariable("NSQ_SPOOL_DIR", spool); }
        }

        static bool SentToGateway(string mobileNumber, string otp)
        {
            return TestEnv.StandInRequests().Any(r =>
                ((string)r["path"] ?? "").EndsWith("/notifications", StringComparison.OrdinalIgnoreCase) &&
                ((string)r["body"] ?? "").Contains(mobileNumber) && ((string)r["body"] ?? "").Contains(otp));
        }
    }
}
