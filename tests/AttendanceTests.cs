using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AttendanceTests
    {
        // A signed-in user with rights on Attendance checks in at a site (a form: its fields as JSON in "data", the photo
        // as its file) and out again; the session is listed, read, shown as the user's status and exported to a
        // spreadsheet; a second check-out, a check-in without a site and an unknown record get their error answers.
        [Fact]
        public async Task UserChecksInAndOutAndTheSessionIsListedAndExported()
        {
            var s = OrgSetupSession.Create("Attendance");
            string org = "Organisations/" + s.OrgId;

            var checkIn = await SendForm(org + "/Attendance", new { AttendanceStatus = 1, SiteId = s.SiteA, Latitude = 12.97m, Longitude = 77.59m, CheckInComment = "gate 2" }, "me.jpg", s.Token);
            Assert.True((string)checkIn.Body?["Status"] == "Success", "POST Attendance (in): " + TestEnv.Show(checkIn));
            int id = (int)checkIn.Body["Data"]["AttendanceId"];

            var status = await TestEnv.CallApi(HttpMethod.Get, "Users/" + s.UserId + "/Attendance/Status", null, s.Token);
            Assert.Equal("CheckIn", (string)status.Body["Data"]["AttendanceStatus"]);

            var checkOut = await SendForm(org + "/Attendance", new { AttendanceStatus = 2, SiteId = s.SiteA, Latitude = 12.98m, Longitude = 77.6m, CheckOutComment = "done" }, null, s.Token);
            Assert.True((string)checkOut.Body?["Status"] == "Success", "POST Attendance (out): " + TestEnv.Show(checkOut));

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Attendance/" + id, null, s.Token);
            Assert.Equal("Completed", (string)read.Body["Data"]["SessionStatus"]);
            Assert.Equal("done", (string)read.Body["Data"]["CheckOutComment"]);
            Assert.EndsWith(".jpg", (string)read.Body["Data"]["CheckInPhoto"]);

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/GetAttendance", new { SearchTerm = "Set Up", PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.Equal(id, (int)list.Body["Data"]["AttendanceList"].Single()["AttendanceId"]);

            var export = await TestEnv.CallApi(HttpMethod.Post, "ExportAttendance?orgId=" + s.OrgId, new { Orgid = s.OrgId, Column = new[] { "User Name", "Site", "Status" } }, s.Token);
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "POST ExportAttendance: " + TestEnv.Show(export));
            byte[] sheet = File.ReadAllBytes(Path.Combine(TestEnv.Root, "out", "site", file));
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, sheet.Take(4).ToArray());

            var again = await SendForm(org + "/Attendance", new { AttendanceStatus = 2, SiteId = s.SiteA }, null, s.Token);
            Assert.Equal("Fail", (string)again.Body["Status"]);
            Assert.Equal(400, (await SendForm(org + "/Attendance", new { AttendanceStatus = 1 }, null, s.Token)).Status);
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Attendance/" + (id + 100000), null, s.Token)).Status);
        }

        static Task<(int Status, JToken Body)> SendForm(string path, object data, string fileName, string token)
        {
            Func<HttpContent> form = () =>
            {
                var content = new MultipartFormDataContent();
                content.Add(new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data)), "data");
                if (fileName != null)
                {
                    var file = new ByteArrayContent(Encoding.UTF8.GetBytes("photo"));
                    file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    content.Add(file, "file", fileName);
                }
                return content;
            };
            return TestEnv.CallApi(HttpMethod.Post, path, form, token);
        }
    }
}
