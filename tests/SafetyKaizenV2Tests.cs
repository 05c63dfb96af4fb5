using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class SafetyKaizenV2Tests
    {
        // A safety kaizen is raised through the organisation's workflow, read, listed, closed by an update, exported to a
        // file and deleted by a signed-in user with rights on Safety Kaizen V2; one that is not there answers an error.
        [Fact]
        public Task KaizenIsRaisedClosedExportedAndDeleted()
        {
            return WorkflowRecordJob.Run("Safety Kaizen V2", "SafetyKaizenV2", "SafetyKaizenV2UIDFormatOptions", "SK", pdf: true);
        }

        // The organisation's QR code to raise a kaizen is made and laid out in a PDF.
        [Fact]
        public async Task QrCodeFileIsMade()
        {
            var s = OrgSetupSession.Create("Safety Kaizen V2", "Organisations");
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + s.OrgId + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();
            var settings = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + s.OrgId + "/OrganisationSettings",
                new { OrganisationId = s.OrgId, AudioSize = 5, AudioDuration = 60, VideoSize = 20, VideoDuration = 60, ImageSize = 5, FileSize = 10 }, s.Token);
            Assert.True((string)settings.Body?["Status"] == "Success", "POST OrganisationSettings: " + TestEnv.Show(settings));
            var qr = await TestEnv.CallApi(HttpMethod.Get, "Organisations/" + s.OrgId + "/SafetyKaizenV2/QrcodeFile", null, s.Token);
            string pdf = (string)qr.Body?.SelectToken("$..FilePath");
            Assert.True(pdf != null && File.Exists(Path.Combine(TestEnv.Root, "out", "site", pdf)), "GET QrcodeFile: " + TestEnv.Show(qr));
        }
    }
}
