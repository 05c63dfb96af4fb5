/*
 * Handles customer sign-up, one-time passwords (OTPs) and support sign-in for UsersBLL. The
 * constructor builds a single MySqlConnection and hands that same instance to the repositories.
 * Register does its checks first, then opens the connection itself and runs every insert of the
 * new account in one transaction. After the commit it queues a notification, and its finally
 * closes the connection. SendOTP limits how often codes are sent and issues them, SendPwaOTP
 * checks its input and passes it to SendOtpToUser, and LoginUsingImpersonation issues a token and
 * stores the token's id. Each public method starts from a Fail response and turns any exception
 * into an Error answer with a generic message, logging the details.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The part of UsersBLL that sets up its state (one connection shared by the repositories, so a
    /// transaction begun on it covers their writes) and holds the sign-up calls: Register, the OTPs of
    /// sign-up and of the web app, and the support sign-in as another user.
    /// </summary>
    public sealed partial class UsersBLL : BaseBLL
    {
        // _conn, _repo and _currentUserDetails are declared with the other parts' helpers (UsersBLL.RolesAndAssignments.cs).
        private readonly string _connectionString;
        /// <summary>
        /// Shares _conn with _repo. In this part it stores the id of each support token (SaveJti).
        /// </summary>
        private readonly JwtRepo _jwtRepo;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Looked up by name, so its output goes wherever the NLog configuration routes
        /// "ExceptionLogger", apart from the class-named logger above.
        /// </summary>
        private readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>Messages of the user import's row checks (ValidateImportUserRequest), by code.</summary>
        public Dictionary<string, string> Errors = new Dictionary<string, string>()
        {
            { "INVALID_COUNTRY_CODE", "Please enter a valid Country Code." },
            { "MISSING_COMPANY_NAME", "Company Name is required." },
            { "INVALID_COMPANY_NAME", "Please enter a valid Company Name." },
            { "MISSING_USER_TYPE", "User Type is required." },
            { "PORTAL_USER_EXISTS", "A portal user with this mobile number or email already exists." },
            { "APP_USER_EXISTS", "An app user with this mobile number already exists." },
            { "INVALID_INCIDENT_SITES", "Please enter valid Site(s)." },
            { "MISSING_CONTRACT_START", "Contract start date is required for this User Type." },
            { "MISSING_CONTRACT_END", "Contract end date is required for this User Type." },
            { "INVALID_CONTRACT_PERIOD", "Contract start date cannot be later than its end date." }
        };

        /// <summary>
        /// The connection is only created here, not opened; the repositories receive this same
        /// instance, so whatever transaction is begun on it applies to all of them.
        /// </summary>
        public UsersBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new UsersRepo(_conn);
            _jwtRepo = new JwtRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// A new customer signs up: the user, their organisation (which they own, as a portal user,
        /// holding its Admin access-control role) and the e-mail and password they sign in with. A
        /// mobile number, when given, must come with the OTP sent to it (Otp). The organisation gets its first invoice on the free-trial package
        /// with no period, so it holds no licence until one is bought (AclBll answers 405 meanwhile).
        /// </summary>
        public BaseResponse Register(RegistrationRequest request)
        {
            // Starting as Fail means an early return that sets only ErrorCode or Message still
            // reports failure. Only the bad-request paths set HttpStatusCode; the others leave it
            // at its default.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // A value of only whitespace counts as missing; LastName, Address and the mobile
                // fields are optional.
                if (request == null || string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password)
                    || string.IsNullOrWhiteSpace(request.FirstName) || string.IsNullOrWhiteSpace(request.OrganisationName))
                {
                    response.Message = "FirstName, Email, Password and OrganisationName are required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // A malformed address gets a 400 that carries an ErrorCode but no Message.
                if (!IsValidEmail(request.Email))
                {
                    response.ErrorCode = ErrorCode.InvalidEmailFormat;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // An email that already has a login is refused; this answer leaves HttpStatusCode
                // unset.
                if (_repo.GetUserLoginDetailsByEmail(request.Email) != null)
                {
                    response.ErrorCode = ErrorCode.EmailAlreadyExists;
                    response.Message = "The entered Email is already registered.";
                    return response;
                }

                // Stays null when no mobile number is given, so the user row then has no country.
                int? countryId = null;
                if (!string.IsNullOrWhiteSpace(request.MobileNumber))
                {
                    // Leading zeros are stripped before both the OTP lookup and the duplicate
                    // check, and the stripped form is what gets stored: "0098765" becomes "98765",
                    // which matches the way SendOTP stored the code.
                    request.MobileNumber = request.MobileNumber.TrimStart('0');
                    // CountryCode and OTP are required only when a mobile number is given; a
                    // missing value and a code that is unknown or expired get the same answer.
                    if (string.IsNullOrWhiteSpace(request.CountryCode) || string.IsNullOrWhiteSpace(request.OTP)
                        || _repo.GetOTPDetails(request.CountryCode, request.MobileNumber, request.OTP) == null)
                    {
                        response.ErrorCode = ErrorCode.INVALID_PASS_OTP;
                        response.Message = "No record found with given details (or) otp has expired.";
                        return response;
                    }

                    if (_repo.GetUserByMobileNumberAndCountrycode(request.MobileNumber, request.CountryCode) != null)
                    {
                        response.ErrorCode = ErrorCode.MobileNumberExists;
                        response.Message = "The entered Mobile number is already registered.";
                        return response;
                    }

                    // Looked up only after both checks pass, and stored on the user as CountryId.
                    countryId = _repo.GetCountryIdByCountryCode(request.CountryCode);
                }

                // The checks above run outside the transaction; from here on, a failure at any
                // insert leads to the catch, which rolls back every row written so far.
                _conn.Open();
                // Read committed: the role inserts below (INSERT ... SELECT ... WHERE NOT EXISTS on the
                // same table) then take no shared locks on the rows they read, which under repeatable
                // read made two sign-ups at once deadlock on the auto-increment lock.
                transaction = _conn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

                // The user goes first because its new Id is referenced by the organisation, the
                // login, the membership and the roles that follow.
                var user = new UserDBO
                {
                    FirstName = request.FirstName,
                    LastName = request.LastName,
                    Email = request.Email,
                    CountryCode = request.CountryCode,
                    CountryId = countryId,
                    MobileNumber = request.MobileNumber,
                    Address = request.Address
                };
                // InsertUser returns the new key, and it is written back so that the later rows
                // can point at it.
                user.Id = _repo.InsertUser(user);

                // The new user is both UserId and OwnerId. The time zone is the default one for
                // the region named in the DEFAULT_TIMEZONE_REGION app setting.
                var organisation = new OrganisationDBO
                {
                    OrganisationName = request.OrganisationName,
                    Email = request.Email,
                    Address = request.Address,
                    UserId = user.Id,
                    OwnerId = user.Id,
                    TimezoneId = _repo.GetDefaultTimeZoneIdByRegion(ConfigurationManager.AppSettings["DEFAULT_TIMEZONE_REGION"])
                };
                var organisationRepo = new OrganisationRepo(_conn);
                // Id is nullable; the .Value calls below throw if no key came back, which sends
                // the method to the catch and a rollback.
                organisation.Id = organisationRepo.InsertOrganisation(organisation);

                // The organisation's preferences: no module on yet (PUT Dashboard/UpdateOrganisation switches
                // them on), the default permit preferences and the default grid preferences.
                organisationRepo.InsertIntoOrganisationPreferences("[]", organisation.Id.Value, "[]");
                // The permit preferences are stored as generated default JSON together with three
                // flags taken from the constants.
                organisationRepo.InsertIntoPtwOrganisationPreferences(GenerateDefaultPtwPreferencesJson(), organisation.Id.Value, new PtwPreferenceFlags
                {
                    EnableAutoClose = OrgUidPageFlagConstants.PtwPreferenceConstants.DefaultEnableAutoClose,
                    EnableAutoUpdates = OrgUidPageFlagConstants.PtwPreferenceConstants.DefaultEnableAutoUpdates,
                    EnableAutoSuspend = OrgUidPageFlagConstants.PtwPreferenceConstants.DefaultEnableAutoSuspend
                });

                // Ties the sign-in email to both the new user and the new organisation; its Id is
                // needed for the membership row.
                var userLogin = new UserLoginDBO
                {
                    UserId = user.Id,
                    OrganisationId = organisation.Id,
                    Email = request.Email,
                    Password = request.Password
                };
                userLogin.Id = _repo.InsertUserLoginDetails(userLogin);

                // This Role is the membership's own role field, separate from the access-control
                // Admin role inserted below. The owner starts verified and active at once.
                var userOrganisation = new UserOrganisationDBO
                {
                    OrganisationId = organisation.Id,
                    UserId = user.Id,
                    UserLoginId = userLogin.Id,
                    VerificationStatus = VerificationStatus.Verified,
                    IsPortalUser = true,
                    IsActive = true,
                    Role = Role.Admin
                };
                // The grid defaults are added once both the organisation id and the user id exist.
                userOrganisation.Id = _repo.InsertUserOrganisation(userOrganisation);
                InsertDefaultGridOrganisation(organisation.Id.Value, user.Id.Value);

                // The organisation's own Admin access-control role, with every module's privileges,
                // held by the owner.
                var taltetorRepo = new TaltetorRepo(_conn);
                // InsertRole returns the new role's id, and the next three calls attach
                // privileges, the organisation and the owner to that id in turn.
                int adminRoleId = taltetorRepo.InsertRole("Admin", "The organisation's administrators: every module.");
                taltetorRepo.InsertModulePrivilege(adminRoleId);
                taltetorRepo.InsertOrganisationRole(organisation.Id.Value, adminRoleId);
                taltetorRepo.InsertUserRole(user.Id.Value, organisation.Id.Value, adminRoleId);

                // The invoice has AmountPaid 0 and the free-trial package, and none of its period
                // fields are set.
                var invoicesRepo = new InvoicesRepo(_conn);
                invoicesRepo.InsertInvoice(new InvoicesDBO
                {
                    OrganisationId = organisation.Id,
                    PackageId = invoicesRepo.GetFreeTrailPackageId(),
                    AmountPaid = 0,
                    CreatedBy = user.Id
                });

                // The commit comes before queuing, so the event only goes out for a registration
                // that was saved. An exception while queuing still reaches the catch and gives an
                // Error answer.
                transaction.Commit();

                // The event carries the sign-up's names, email, address and the new organisation
                // id, and is logged before it is queued.
                var notificationObj = new Event(Events.NEW_REGISTRATION.ToString());
                notificationObj.Add("OrganisationName", request.OrganisationName);
                notificationObj.Add("Email", request.Email);
                notificationObj.Add("FirstName", request.FirstName);
                notificationObj.Add("LastName", request.LastName);
                notificationObj.Add("Address", request.Address);
                notificationObj.Add("OrganisationId", organisation.Id);
                LogInfo("NotificationObject: {@Object}", notificationObj, nameof(Register));
                // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting, and the
                // organisation id goes along with the message.
                NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], false, organisation.Id);

                response.Status = ResponseStatus.Success;
                // Only the user id and the organisation's id, uid and name are returned.
                // OrganisationUid is whatever the object holds after InsertOrganisation; this
                // method never sets it.
                response.Data = new BaseResponseData
                {
                    Id = user.Id,
                    Organisation = new OrganisationDBO
                    {
                        Id = organisation.Id,
                        OrganisationUid = organisation.OrganisationUid,
                        OrganisationName = organisation.OrganisationName
                    }
                };
            }
            catch (Exception ex)
            {
                // transaction is still null when the failure came before BeginTransaction (in the
                // checks or in Open), and then nothing is rolled back.
                if (transaction != null && transaction.Connection != null)
                    transaction.Rollback();
                // Every unexpected failure gives the same message; the details go only to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(Register));
            }
            finally
            {
                // Also runs on the early returns made before Open. Closing an ADO.NET connection
                // that is already closed does not throw.
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Sends an OTP to a mobile number, known or not (sign-up, sign-in with OTP). Numbers listed in
        /// OTP_TEST_MOBILE_NUMBERS (or all, with "*") get OTP_TEST and no message; others wait
        /// OTP_REQUEST_RATE_LIMIT_IN_SECONDS between codes and get theirs by SMS through the queue.
        /// </summary>
        public BaseResponse SendOTP(UserDBO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Whitespace-only values count as missing.
                if (request == null || string.IsNullOrWhiteSpace(request.CountryCode) || string.IsNullOrWhiteSpace(request.MobileNumber))
                {
                    response.Message = "CountryCode and MobileNumber are required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // Stripped before the test-list comparison and before storage, so entries in
                // OTP_TEST_MOBILE_NUMBERS only match when written without leading zeros.
                request.MobileNumber = request.MobileNumber.TrimStart('0');

                // Entries are compared exactly and are not trimmed, so a space after a comma in
                // the setting keeps that number from matching.
                var testNumbers = (ConfigurationManager.AppSettings["OTP_TEST_MOBILE_NUMBERS"] ?? string.Empty).Split(',');
                bool isTestNumber = testNumbers.Any(x => x.Equals(request.MobileNumber)) || testNumbers.Any(x => x.Equals("*"));
                // Convert.ToInt32 turns a missing setting into 0. The value is passed on to
                // CreateOTP unchanged.
                var validity = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_VALIDITY"]);

                if (!isTestNumber)
                {
                    int rateLimitInSeconds = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_REQUEST_RATE_LIMIT_IN_SECONDS"]);
                    OtpDBO latestOtp = _repo.GetLatestOtp(request.CountryCode, request.MobileNumber);
                    // With no earlier code, or one without CreatedOn, no wait applies.
                    if (latestOtp != null && latestOtp.CreatedOn.HasValue)
                    {
                        // CreatedOn is compared with UtcNow, so it must be stored in UTC. Example:
                        // a limit of 60 with the last code made 20.3 seconds ago gives Ceiling 21,
                        // so the wait is 39; at 60 or more seconds the result is 0 or less and a
                        // new code is issued.
                        int waitTime = rateLimitInSeconds - (int)Math.Ceiling((DateTime.UtcNow - latestOtp.CreatedOn.Value).TotalSeconds);
                        if (waitTime > 0)
                        {
                            response.ErrorCode = ErrorCode.OTP_ALREADY_SENT;
                            response.Message = $"OTP already sent. Please wait {waitTime} seconds.";
                            response.Data = new { waitTime = waitTime };
                            return response;
                        }
                    }
                }

                // Earlier codes are deactivated first, test numbers included, so only the newest
                // code can match in Register.
                _repo.DeactivateOtps(request.CountryCode, request.MobileNumber);
                // Test numbers get the fixed OTP_TEST value. Other numbers pass an empty string,
                // and CreateOTP returns the code in otp.Otp, which is read for the message below.
                OtpDBO otp = _repo.CreateOTP(request.CountryCode, request.MobileNumber, validity,
                    isTestNumber ? ConfigurationManager.AppSettings["OTP_TEST"] : string.Empty);

                if (!isTestNumber)
                    AddOTPEventToQueue(otp.Otp, request.CountryCode + request.MobileNumber);

                // The code goes out only by message, never in the answer.
                otp.Otp = string.Empty;
                response.Status = ResponseStatus.Success;
                // The OTP record is still returned, so the caller gets its other fields but not
                // the code.
                response.Data = new BaseResponseData { Otp = otp };
            }
            catch (Exception ex)
            {
                // Any failure, including one while queuing after CreateOTP, ends here with a
                // generic Error.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(SendOTP));
            }

            return response;
        }

        /// <summary>The OTP of the web app's sign-in (PwaOTP), sent by WhatsApp (SendOtpToUser).</summary>
        public Task<BaseResponse> SendPwaOTP(PwaOtpRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The number is passed on as given; unlike SendOTP, nothing here strips leading
                // zeros.
                if (request == null || string.IsNullOrWhiteSpace(request.CountryCode) || string.IsNullOrWhiteSpace(request.MobileNumber))
                {
                    response.Message = "CountryCode and MobileNumber are required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return Task.FromResult(response);
                }

                // SendOtpToUser's response replaces this one entirely, so its status and message
                // are what the caller sees.
                response = SendOtpToUser(request);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(SendPwaOTP));
            }

            // The work is done synchronously, and Task.FromResult only wraps the finished
            // response.
            return Task.FromResult(response);
        }

        /// <summary>
        /// Support sign-in (Support/Login, behind SourceIpAuthorise and AdminAuthorise "Impersonate"):
        /// a token of the given user that lasts IMPERSONATION_TOKEN_VALIDITY_MINUTES. Its id is kept
        /// like any sign-in's, so Logout can refuse it later.
        /// </summary>
        public async Task<BaseResponse> LoginUsingImpersonation(ImpersonateRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Zero and negative ids are refused with a 400.
                if (request == null || request.UserId <= 0)
                {
                    response.Message = "UserId is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // An unknown user gets a 404 with only an ErrorCode.
                var user = _repo.GetUserDetailsById(request.UserId);
                if (user == null)
                {
                    response.ErrorCode = ErrorCode.UserNotFound;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Convert.ToInt32 turns a missing setting into 0. The value is passed to the token
                // generator as its lifetime in minutes.
                var validMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["IMPERSONATION_TOKEN_VALIDITY_MINUTES"]);
                // The user's organisation roles go into the token as a JSON string, together with
                // whether the user has portal access.
                var userOrgRoles = _repo.GetOrgRolesByUserId(request.UserId);
                // A fresh GUID for every token, so each support sign-in has its own id to store.
                var jti = Guid.NewGuid().ToString();
                var token = JWTHelper.GenerateImpersonationToken(request.UserId, validMinutes, AppConfig.Get("JWT_SALT"),
                    JsonConvert.SerializeObject(userOrgRoles), jti, _repo.CheckUserHasPortalAccess(request.UserId));
                // If saving the id throws, the catch gives an Error and the token is never handed
                // out.
                await _jwtRepo.SaveJti(jti, request.UserId);

                // The null-conditional makes a missing caller log as an empty id instead of
                // throwing.
                LogInfo($"User {_currentUserDetails?.CurentUserId} signed in as user {request.UserId}.", null, nameof(LoginUsingImpersonation));
                response.Status = ResponseStatus.Success;
                // The token comes back with the user's display name and email, as for an ordinary
                // sign-in.
                response.Data = new BaseResponseData
                {
                    Login = new LoginResponse
                    {
                        UserId = request.UserId,
                        Token = token,
                        DisplayName = user.DisplayName,
                        Email = user.Email
                    }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(LoginUsingImpersonation));
            }

            return response;
        }
    }
}
