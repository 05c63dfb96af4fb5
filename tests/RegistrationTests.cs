using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace IncidentReporter.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// A new customer signs up and signs in; the token opens a guarded route, a missing header and a wrong
        /// password get their error answers, and after sign-out (and after a password change) the same token is refused; a sign-in
        /// through an organisation's own address is refused without the captcha that the organisation asks for.
        /// </summary>
        [Fact]
        public async Task SignUpSignInAndOut()
        {
            string email = "owner" + DateTime.UtcNow.Ticks + "@example.test";
            var registered = await TestEnv.CallApi(HttpMethod.Post, "Register", new
            {
                FirstName = "Asha",
                LastName = "Rao",
                Email = email,
                Password = "Secret#123",
                OrganisationName = "Rao Works " + DateTime.UtcNow.Ticks,
                Address = "1 Mill Road"
            });
            Assert.True(registered.Status == 200, "POST Register: " + TestEnv.Show(registered));
            int userId = (int)registered.Body["Data"]["Id"];
            // Sign-ups at the same moment all go through (Register's role inserts do not deadlock one another).
            var together = await Task.WhenAll(Enumerable.Range(0, 5).Select(i => TestEnv.CallApi(HttpMethod.Post, "Register",
                new { FirstName = "Asha", Email = i + email, Password = "Secret#123", OrganisationName = "Rao Works " + i + " " + DateTime.UtcNow.Ticks })));
            Assert.All(together, r => Assert.True((string)r.Body?["Status"] == "Success", "POST Register (at once): " + TestEnv.Show(r)));

            var wrong = await TestEnv.CallApi(HttpMethod.Post, "Login", new { Email = email, Password = "not-it" });
            Assert.True(wrong.Status == 400, "POST Login (wrong password): " + TestEnv.Show(wrong));
            Assert.Equal("InvalidLogin", (string)wrong.Body["ErrorCode"]);

            var login = await TestEnv.CallApi(HttpMethod.Post, "Login", new { Email = email, Password = "Secret#123" });
            Assert.True(login.Status == 200, "POST Login: " + TestEnv.Show(login));
            string token = (string)login.Body["Data"]["Login"]["Token"];
            Assert.False(string.IsNullOrEmpty(token), "no token: " + TestEnv.Show(login));

            string guarded = "ChangePassword/User/" + userId;
            var noHeader = await TestEnv.CallApi(HttpMethod.Put, guarded, new { OldPassword = "Secret#123", NewPassword = "Secret#456" });
            Assert.True(noHeader.Status == 400, "PUT " + guarded + " without a token: " + TestEnv.Show(noHeader));

            var changed = await TestEnv.CallApi(HttpMethod.Put, guarded, new { OldPassword = "Secret#123", NewPassword = "Secret#456" }, token);
            Assert.True(changed.Status == 200, "PUT " + guarded + ": " + TestEnv.Show(changed));

            // A new password ends the sessions that were open; the new sign-in is ended by signing out.
            var stale = await TestEnv.CallApi(HttpMethod.Put, guarded, new { OldPassword = "Secret#456", NewPassword = "Secret#789" }, token);
            Assert.True(stale.Status == 403, "PUT " + guarded + " with the token of before the change: " + TestEnv.Show(stale));

            var again = await TestEnv.CallApi(HttpMethod.Post, "Login", new { Email = email, Password = "Secret#456" });
            Assert.True(again.Status == 200, "POST Login (new password): " + TestEnv.Show(again));
            token = (string)again.Body["Data"]["Login"]["Token"];

            var logout = await TestEnv.CallApi(HttpMethod.Post, "Logout", new { }, token);
            Assert.True(logout.Status == 200, "POST Logout: " + TestEnv.Show(logout));

            var refused = await TestEnv.CallApi(HttpMethod.Put, guarded, new { OldPassword = "Secret#456", NewPassword = "Secret#789" }, token);
            Assert.True(refused.Status == 403, "PUT " + guarded + " after sign-out: " + TestEnv.Show(refused));

            // An organisation that asks for the captcha on its portal: a sign-in through its address without one is refused.
            var s = OrgSetupSession.Create();
            using (var db = TestEnv.OpenDb())
                new MySql.Data.MySqlClient.MySqlCommand("UPDATE organisations SET sub_domain = 'org" + s.OrgId + "' WHERE id = " + s.OrgId + "; INSERT INTO organisation_settings (organisation_id, additional_settings) VALUES (" + s.OrgId + ", '{\"IsCaptchaRequiredForPortal\":true}')", db).ExecuteNonQuery();
            var viaAddress = await TestEnv.CallApi(HttpMethod.Post, "UserLogin", new { UserUid = "U" + s.UserId, Password = "Secret#123" }, null,
                new System.Collections.Generic.Dictionary<string, string> { ["Origin"] = "http://org" + s.OrgId + ".portal.localhost" });
            Assert.Equal("CaptchaVerificationFailed", (string)viaAddress.Body?["ErrorCode"]);
        }
    }
}
