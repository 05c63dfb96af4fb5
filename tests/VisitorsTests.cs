/*
 * Follows one visit through the visitor routes of an organisation with the Visitor Management
 * module. The visit type and the upload size settings are written to MySQL first. The visit id
 * from the creation response then keys the listing, photo and attendance calls. The OTP part
 * reuses the visitor's mobile number and reads the OTP from the database between send and verify.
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
    public class VisitorsTests
    {
        // A visit of one of the organisation's visit types is recorded on a site (a visit to a site of no organisation of
        // the user is refused), listed, given the visitor's photo, checked in and out (a third mark is refused); the
        // visitor's number gets a one-time password by WhatsApp (through the gateway stand-in) that confirms it once.
        [Fact]
        public async Task VisitIsRecordedAttendedAndVisitorNumberConfirmed()
        {
            var s = OrgSetupSession.Create("Visitor Management");
            int visitType;
            // The number is 98 followed by the last eight digits of the tick count, zero-padded.
            // Ticks ending in 00001234 give 9800001234, a ten-digit number that varies between
            // runs.
            string mobile = "98" + (DateTime.UtcNow.Ticks % 100000000).ToString("D8");
            using (var db = TestEnv.OpenDb())
            {
                // The organisation gets a settings row, with image_size and file_size both set to
                // 500, before any upload.
                new MySqlCommand("INSERT INTO organisation_settings (organisation_id, image_size, file_size) VALUES (" + s.OrgId + ", 500, 500)", db).ExecuteNonQuery();
                visitType = Convert.ToInt32(new MySqlCommand("INSERT INTO visitor_visit_types (organisation_id, name) VALUES (" + s.OrgId + ", 'Vendor'); SELECT LAST_INSERT_ID();", db).ExecuteScalar());
            }
            string org = "Organisations/" + s.OrgId;
            var types = await TestEnv.CallApi(HttpMethod.Get, org + "/VisitorVisitTypes", null, s.Token);
            Assert.Contains(types.Body["Data"]["VisitorVisitTypes"], t => (int)t["Id"] == visitType);

            // The local function builds the same visit for any site, so the accepted and refused
            // requests differ only in SiteId.
            object Visit(int site) => new { VisitorName = "Ravi Kumar", VisitorMobileNumber = mobile, VisitType = visitType, SiteId = site, PersonToVisitUserId = s.UserId, VisitorCount = 1, PurposeOfVisit = "Pump repair", VisitApprovedBy = s.UserId };
            var visit = await TestEnv.CallApi(HttpMethod.Post, org + "/Visit?orgId=" + s.OrgId, Visit(s.SiteA), s.Token);
            Assert.True((string)visit.Body?["Status"] == "Success", "POST Visit: " + TestEnv.Show(visit));
            int visitId = (int)visit.Body["Data"]["VisitDetails"][0]["Id"];
            // A visit sent with VisitApprovedBy set is expected to come back already Approved.
            Assert.Equal("Approved", (string)visit.Body["Data"]["VisitDetails"][0]["VisitRequestStatus"]);
            // Site 0 is no site of the user's organisations, so this request is expected to answer
            // 400.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "/Visit?orgId=" + s.OrgId, Visit(0), s.Token)).Status);

            var visits = await TestEnv.CallApi(HttpMethod.Get, org + "/ViewAllVisits?PageNumber=1&PageLimit=10", null, s.Token);
            Assert.Contains(visits.Body["Data"]["VisitDetails"], v => (int)v["Id"] == visitId);

            Func<HttpContent> photo = () => new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC")), "file", "visitor.png" } };
            var uploaded = await TestEnv.CallApi(HttpMethod.Post, org + "/Visit/" + visitId + "/UploadPhoto", photo, s.Token);
            Assert.True((string)uploaded.Body?["Status"] == "Success", "POST UploadPhoto: " + TestEnv.Show(uploaded));
            // The returned VisitorPhoto is a path relative to out/site under the test root, and
            // the file must exist there.
            Assert.True(File.Exists(Path.Combine(TestEnv.Root, "out", "site", (string)uploaded.Body["Data"]["VisitorPhoto"])));

            // The same attendance call toggles: the first call marks check-in, the second marks
            // check-out, and a third for the same visit answers 400.
            Assert.Equal("Visitor checked in.", (string)(await TestEnv.CallApi(HttpMethod.Post, org + "/VisitorAttendance", new { VisitId = visitId }, s.Token)).Body["Message"]);
            Assert.Equal("Visitor checked out.", (string)(await TestEnv.CallApi(HttpMethod.Post, org + "/VisitorAttendance", new { VisitId = visitId }, s.Token)).Body["Message"]);
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, org + "/VisitorAttendance", new { VisitId = visitId }, s.Token)).Status);

            var sent = await TestEnv.CallApi(HttpMethod.Post, "VisitorOtp/Send?OrgId=" + s.OrgId, new { CountryCode = "91", MobileNumber = mobile }, s.Token);
            Assert.True((string)sent.Body?["Status"] == "Success", "POST VisitorOtp/Send: " + TestEnv.Show(sent));
            Assert.Contains(TestEnv.StandInRequests(), r => ((string)r["body"] ?? "").Contains("91" + mobile));
            string otp;
            using (var db = TestEnv.OpenDb())
                otp = (string)new MySqlCommand("SELECT otp FROM otps WHERE country_code = '91' AND mobile_number = '" + mobile + "' AND status = 1 ORDER BY id DESC LIMIT 1", db).ExecuteScalar();
            var verify = new { CountryCode = "91", MobileNumber = mobile, Otp = otp };
            Assert.Equal("Success", (string)(await TestEnv.CallApi(HttpMethod.Post, "VisitorOtp/Verify?OrgId=" + s.OrgId, verify, s.Token)).Body["Status"]);
            // Reusing the same OTP answers 400, so it confirms the number only once.
            Assert.Equal(400, (await TestEnv.CallApi(HttpMethod.Post, "VisitorOtp/Verify?OrgId=" + s.OrgId, verify, s.Token)).Status);
        }
    }
}
