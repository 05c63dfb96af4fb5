/*
 * Exposes HTTP endpoints for sign-in, registration, OTP, password reset, resource lookup, demo
 * requests and logout. Almost every action builds a fresh business-layer object from the
 * CONNECTION_STRING setting and the base controller's CurrentUserDetails, then returns that
 * layer's BaseResponse unchanged. Nothing is kept between requests; each call creates its own
 * objects, so no state is shared across actions. Logout is the only action with logic of its own:
 * it takes the bearer token from the Authorization header, checks its signature and decodes it
 * with the JWT_SALT secret, deactivates a device if one is named, and then blacklists the token's
 * jti.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using JWT.Builder;
using Newtonsoft.Json;
namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Most actions carry no Authorise attribute. Only Logout, DisableOtp, ImpersonateUser and
    /// ChangeUserPassword declare authorisation attributes, so a new action is reachable without
    /// those checks unless one is added.
    /// </summary>
    public class RegistrationController : BaseController
    {
        /// <summary>
        /// Provides API for dashboard, login, this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("Dashboard/Login")]
        public async Task<BaseResponse> DashBoardLogin(LoginRequest request)
        {
            // The same construction is repeated in every action: a new UsersBLL bound to the
            // connection string and the caller's details. A change to how the business layer is
            // built has to be made in each action.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The action awaits the business-layer task and returns its BaseResponse as is, so
            // status and payload are decided there.
            return await usersBll.DashBoardLogin(request);
        }

        /// <summary>
        /// Provides API for Login, this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("Login")]
        public async Task<BaseResponse> Login(LoginRequest request)
        {
            // It is built the same way as the dashboard login but reaches a different UsersBLL
            // method.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersBll.Login(request);
        }

        /// <summary>
        /// Provides API for Registrations, this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("Register")]
        public BaseResponse Register(RegistrationRequest request)
        {
            // Unlike the login actions, registration is synchronous, and the call blocks until
            // UsersBLL.Register returns.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersBll.Register(request);
        }

        /// <summary>
        /// Provides API for sending OTP, this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("Otp")]
        public BaseResponse Otp(UserDBO request)
        {
            // The body binds straight to the data model UserDBO rather than to a request DTO, so
            // any field that model exposes can be filled from the JSON.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersBll.SendOTP(request);
        }

        /// <summary>
        /// Provides API for Resoures file which includes Images, Logo, Terms and Conditions & Privacy Data
        /// </summary>
        /// <param name="fileName"> </param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpGet]
        [Route("Resources/{fileName}")]
        public BaseResponse GetResourceFileData(string fileName, [FromUri] int? orgId = default)
        {
            // fileName comes from the route and orgId from the query string, with null when it is
            // absent. For example, Resources/terms.html?orgId=5 gives fileName "terms.html" and
            // orgId 5, while Resources/logo.png gives orgId null.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The arguments go in as orgId first and fileName second, the reverse of the action's
            // own parameter order.
            return usersBll.GetResourceFileData(orgId, fileName);
        }

        /// <summary>
        /// Provides API for Demo requests
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("Demo")]
        public BaseResponse Demo(DemoRequest request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The DemoRequest body is passed through whole, and the business layer's response is
            // returned unchanged.
            return usersBll.DemoRequest(request);
        }

        /// <summary>
        /// Provides API for reseting password, using forgot password and OTP, this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data, that could be OTP or Password limitations</Response>
        [HttpPut]
        [Route("ResetPassword")]
        public BaseResponse ResetPassword(RegistrationRequest request)
        {
            // It reuses RegistrationRequest as its body, so the reset fields come from the same
            // model as registration.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersBll.ResetPassword(request);
        }

        /// <summary>
        /// Provides API for forgot password, this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data, that could be against password limitiations</Response>
        [HttpPost]
        [Route("ForgotPassword")]
        public BaseResponse ForgotPassword(ForgotPasswordRequest request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The result is returned directly. Any OTP or token sent as part of this flow comes
            // from UsersBLL, not from this controller.
            return usersBll.ForgotPassword(request);
        }

        /// <summary>
        /// Provides API to reset password with token
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data, that could be against password limitiations</Response>
        [HttpPut]
        [Route("ResetPassword/Token")]
        public BaseResponse ResetPasswordWithToken(ResetPasswordWithTokenRequest request)
        {
            // This route is separate from the plain ResetPassword route. Both use PUT, and the
            // extra Token segment picks this token-based variant.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersBll.ResetPasswordWithToken(request);
        }

        /// <summary>
        /// Provides API for getting organisation information, this should not be used
        /// </summary>
        /// <returns>Organisation information</returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("OrganisationTokenInfo")]
        public async Task<BaseResponse> GetOrganisationInfoByToken(OrganisationInfoByTokenRequest request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The lookup is async and is keyed only by what the request body carries, because no
            // caller details are read here beyond CurrentUserDetails.
            return await usersBll.GetOrganisationInfoByTokenAsync(request);
        }

        /// <summary>
        /// Provides API for resetting password, linked to ADMIN mics service this should not be used
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data, that could be against password limitiations</Response>
        [HttpPut]
        [Route("Admin-Portal/ResetPassword")]
        public BaseResponse AdminPortalResetPassword(ResetPasswordRequest request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Its body type is ResetPasswordRequest, not the RegistrationRequest used by the other
            // reset action.
            return usersBll.AdminPortalResetPassword(request);
        }

        /// <summary>
        /// Get All Countries
        /// </summary>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpGet]
        [Route("Countries")]
        public BaseResponse Countries()
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // It is a GET with no input, and the whole country list comes from the business layer.
            return usersBll.GetCountries();
        }


        /// <summary>
        /// Provides API for Mobile App Login, ADMIN users can not login
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("App/Login")]
        public async Task<BaseResponse> AppLogin(LoginRequest request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // It awaits UsersBLL.AppLogin, kept apart from Login and DashBoardLogin even though
            // all three take the same LoginRequest.
            return await usersBll.AppLogin(request);
        }


        /// <summary>
        /// Provides API for Logout.
        /// </summary>
        /// <remarks>
        /// Adds the JTI from the token to the blacklist.
        /// </remarks>
        /// <returns>Success response</returns>
        /// <response code="200">Logged out successfully</response>
        /// <response code="400">Invalid request or token</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="500">Internal error</response>>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Logout")]
        public async Task<BaseResponse> Logout(LogoutRequestDTO request)
        {
            // This gives null when the header is missing or uses a scheme other than Bearer.
            // Otherwise it is the bare token string that DecodeToken verifies next.
            var authHeader = ExtractJwtFromHeader();
            // Decoding here, with the signature checked against JWT_SALT, is what exposes the jti
            // claim used as the blacklist key.
            var tokenPayload = DecodeToken(authHeader, AppConfig.Get("JWT_SALT"));
            // The blacklist stores the jti, not the raw token string.
            var token = tokenPayload.jti;
            // The connection string is read once here and shared by the device and JWT business
            // objects below.
            var connStr = AppConfig.Conn("CONNECTION_STRING");
            // A null body or a blank DeviceId skips device deactivation, and logout still goes on
            // to blacklist the token.
            if (request != null && !string.IsNullOrWhiteSpace(request.DeviceId))
            {
                // Deactivate device if DeviceId is provided
                var deviceBll = new UserDeviceBLL(connStr, CurrentUserDetails);
                // The device is deactivated before the token is blacklisted. Both steps use the
                // user id from CurrentUserDetails rather than an id from the decoded payload.
                deviceBll.DeactivateDeviceByToken(request.DeviceId, this.CurrentUserDetails.CurentUserId);
            }
            // Blacklist token
            var jwtBll = new JwtBLL(connStr);
            // The response from adding the jti to the blacklist becomes the logout response.
            return await jwtBll.AddJtiToBlacklist(token, CurrentUserDetails.CurentUserId);
        }
        //Manual Token Decode function - decodes a jwt and checks its signature to read its payload. Use this only when needed.
        private JwtPayload DecodeToken(string token, string secret)
        {
            // MustVerifySignature makes Decode check the HMAC-SHA256 signature with the given
            // secret before it returns the payload JSON. A token signed with another key fails
            // inside Decode and does not get to the deserialization.
            var decoded = new JwtBuilder()
                .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm())
                .WithSecret(secret)
                .MustVerifySignature()
                .Decode(token);

            // Only a non-blank payload string is turned into a JwtPayload through Newtonsoft.Json.
            // A blank result returns null instead.
            if (!string.IsNullOrWhiteSpace(decoded))
            {
                // Deserialize the decoded payload into JwtPayload
                var payload = JsonConvert.DeserializeObject<JwtPayload>(decoded);
                // Return the token for later use
                return payload;
            }

            return null;
        }

        /// <summary>
        /// This reads the Authorization header of the current request through ActionContext, so it
        /// only works while an action is running.
        /// </summary>
        private string ExtractJwtFromHeader()
        {
            // The header value's ToString joins scheme and parameter with a space, as in "Bearer
            // abc.def.ghi". The null-conditional gives null when the header is absent.
            var authHeader = ActionContext.Request.Headers.Authorization?.ToString();

            // The prefix test ignores case, so "bearer x" also passes. Substring cuts the length
            // of "BEARER ", which is 7, the same as "Bearer ". Trim then drops spaces, so "Bearer
            // abc " yields "abc".
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Remove "Bearer " prefix and extract the JWT
                return authHeader.Substring("BEARER ".Length).Trim();
            }

            // Any other scheme, or an empty header, gives null.
            return null;
        }

        /// <summary>
        /// Provides API for sending OTP to mobile number when logging in Portable Web App.
        /// </summary>
        /// <param name="pwaOtpRequest"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("PwaOTP")]
        public async Task<BaseResponse> PwaOtp(PwaOtpRequestDTO pwaOtpRequest)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // It sends the OTP for the Portable Web App login asynchronously, taking the mobile
            // details from PwaOtpRequestDTO.
            return await usersBll.SendPwaOTP(pwaOtpRequest);
        }

        /// <summary>
        /// Provides API for confirming OTP from mobile number when logging in Portable Web App.
        /// </summary>
        /// <param name="pwaOtpVerification"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("PwaOtpVerification")]
        public async Task<BaseResponse> PwaOtpVerification(PwaOtpVerificationDTO pwaOtpVerification)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This is the second step after PwaOtp: the code the user received is checked by
            // PwaOtpVerificationAsync.
            return await usersBll.PwaOtpVerificationAsync(pwaOtpVerification);
        }

        /// <summary>
        /// Provides API for disabling OTP for mobile number from Web Application.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("DisableOtp")]
        [Authorise(AuthType.ADMIN_ONLY, true)]
        public BaseResponse DisableOtp(DisableOtpRequest request)
        {
            // It passes null in place of CurrentUserDetails, so this admin-only call reaches the
            // business layer without the caller's details.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), null);
            return usersBll.DisableOtpForUser(request);
        }

        /// <summary>
        /// Support Login (Impersonate to user). 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <response code="200">Successfully logged in to user.</response>
        /// <response code="400">Token missing or invalid data</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="500">Internal error</response>
        [HttpPost]
        [Route("Support/Login")]
        [SourceIpAuthorise]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [AdminAuthorise(ModuleName = "Impersonate",RequireCreate = true)]
        public async Task<BaseResponse> ImpersonateUser(ImpersonateRequest request)
        {
            // It is guarded by three attributes: a source-IP check, token validation, and an admin
            // check that needs create rights on the Impersonate module.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"),CurrentUserDetails);

            // The impersonation login is awaited and its response, which holds whatever login
            // result UsersBLL produces, is returned unchanged.
            return await usersBll.LoginUsingImpersonation(request);
        }

        /// <summary>
        /// Provides API for user login, this API used for Admin Mics and Additional User Login in Account setup. ADMIN users can't login. 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPost]
        [Route("UserLogin")]
        public async Task<BaseResponse> UserLogin(LoginRequest request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // It is the account-setup login for additional users, kept apart from AppLogin and
            // Login while taking the same LoginRequest body.
            return await usersBll.UserLogin(request);
        }

        /// <summary>
        /// Provides API for password change for Admin User, through MICS, this API used for Admin Mics and Additional User Login in Account setup.
        /// </summary>
        /// <remarks>Additional users can have different password and this API is used to change additional users password as well as admin</remarks>
        /// <returns></returns>
        /// <Response Code="200">Success</Response>
        /// <Response Code="400">Bad Request or invalid data</Response>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("ChangePassword/User/{id}")]
        public BaseResponse ChangeUserPassword(PasswordUpdateRequest passwordUpdateRequest)
        {
            // Token validation is declared for this action. The whole PasswordUpdateRequest body
            // goes to the business layer, which picks the user whose password changes.
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersBll.ChangeUserPassword(passwordUpdateRequest);
        }

        /// <summary>
        /// It mirrors Otp but calls SendUserOTP. Like Otp, it binds the UserDBO model directly and
        /// has no Authorise attribute.
        /// </summary>
        [HttpPost]
        [Route("UserOtp")]
        public BaseResponse UserOtp(UserDBO request)
        {
            var usersBll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The response from SendUserOTP is returned as is.
            return usersBll.SendUserOTP(request);
        }
    }
}
