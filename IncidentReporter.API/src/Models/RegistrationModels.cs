using System.Collections.Generic;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;

namespace IncidentReporter.API.Models
{
    // Request and response bodies of sign-up and sign-in (RegistrationController, UsersBLL).

    /// <summary>
    /// Sign-in: Email and Password (portal), UserUid and Password, or CountryCode, MobileNumber and OTP;
    /// the app signs in with AppPassword. DeviceType is set by the mobile apps only.
    /// </summary>
    public class LoginRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string UserUid { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public string OTP { get; set; }
        public string AppPassword { get; set; }
        public bool? RememberMe { get; set; }
        public DeviceType? DeviceType { get; set; }
        public string DeviceId { get; set; }
        public string PortalVersion { get; set; }
        public bool? IsTelmevo { get; set; }
        public string CaptchaToken { get; set; }
    }

    /// <summary>
    /// A new customer's sign-up (Register): who they are, how they sign in, their organisation; a
    /// mobile number comes with the OTP sent to it. ResetPassword reads only the e-mail.
    /// </summary>
    public class RegistrationRequest
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public string OTP { get; set; }
        public string OrganisationName { get; set; }
        public string Address { get; set; }
    }

    public class ForgotPasswordRequest
    {
        public string UserUid { get; set; }
    }

    public class ResetPasswordWithTokenRequest
    {
        public string Token { get; set; }
        public string Password { get; set; }
    }

    public class ResetPasswordRequest
    {
        public string Email { get; set; }
    }

    public class OrganisationInfoByTokenRequest
    {
        public string Token { get; set; }
    }

    public class PasswordUpdateRequest
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public bool? IsAppUser { get; set; }
    }

    public class PwaOtpRequestDTO
    {
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
    }

    /// <summary>
    /// OTP sign-in of the web app; a new user is made in the organisation (and site) with the
    /// organisation's default role and categories, which the BLL fills in.
    /// </summary>
    public class PwaOtpVerificationDTO
    {
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public string Otp { get; set; }
        public int OrgId { get; set; }
        public int SiteId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public int? CompanyId { get; set; }
        public UserType? UserType { get; set; }
        public bool IsExistingUser { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> RoleId { get; set; }
    }

    public class DisableOtpRequest
    {
        public int UserId { get; set; }
    }

    public class LogoutRequestDTO
    {
        public string DeviceId { get; set; }
    }

    /// <summary>Support sign-in as another user.</summary>
    public class ImpersonateRequest
    {
        public int UserId { get; set; }
    }

    /// <summary>Google reCAPTCHA's siteverify answer.</summary>
    public class RecaptchaVerificationResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("score")]
        public decimal? Score { get; set; }
        [JsonProperty("action")]
        public string Action { get; set; }
    }

    /// <summary>What a sign-in returns (BaseResponseData.Login).</summary>
    public class LoginResponse
    {
        public int? UserId { get; set; }
        public string Token { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string UserUid { get; set; }
        public int? OrganisationId { get; set; }
        public string SubDomain { get; set; }
        public string TimeZone { get; set; }
        public bool? IsOwner { get; set; }
        public bool? IsFieldStaff { get; set; }
        public bool? ShowAllIncidents { get; set; }
        public List<IncidentSitesDBO> IncidentSites { get; set; }
        public bool? isPortalPwdExpired { get; set; }
        public bool? isAppPwdExpired { get; set; }
    }

    /// <summary>A request for a demo (Demo), sent on to the notification sender through the queue.</summary>
    public class DemoRequest
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Message { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public string PhoneNumber { get; set; }
        public string IndustryType { get; set; }
    }
}
