/*
 * Covers bulk user import checks, export of rejected import rows, app login with token issuance,
 * and the listing of a user's course batches. ValidateImportUserRequest runs every rule against
 * one import row and collects every failure, so a caller can report all problems at once.
 * ConvertUsersWithErrorsToDataTable turns import rows, with their error text, into one table row
 * each. AppLogin chooses a credential lookup, then for non-bot users requires an organisation,
 * loads its package state and password-expiry flags, and issues a token whose generated id is
 * saved through the JWT repository. GetActiveAndCompleteBatchesUsers sorts a participant's course
 * batches into upcoming and completed lists.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using AngleSharp.Dom;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Validates one import row for organisation orgId and returns true only when no rule
        /// failed. countryId receives the looked-up country id, or 0 when the code is missing or
        /// unknown. userId is set to 0 and is not changed here.
        /// </summary>
        private bool ValidateImportUserRequest(ImportDBO request, int orgId, out List<string> errors, out int countryId,
            out int userId)
        {
            errors = new List<string>();
            countryId = 0;
            userId = 0;
            if (!string.IsNullOrWhiteSpace(request.CountryCode))
            {
                // The request itself is changed, so "91" becomes "+91". The portal-user check
                // further down then uses the prefixed code too.
                if (!request.CountryCode.StartsWith("+"))
                {
                    request.CountryCode = "+" + request.CountryCode;
                }

                // A result of 0 means no country matched, and countryId then stays 0 for the
                // app-user check below.
                countryId = _repo.GetCountryIdByCountryCode(request.CountryCode);
                if (countryId == 0)
                {
                    errors.Add(Errors["INVALID_COUNTRY_CODE"]);
                }
            }
            else
            {
                errors.Add("Country Code is required.");
            }

            if (string.IsNullOrWhiteSpace(request.MobileNumber))
            {
                errors.Add("Mobile number is required.");
            }
            
            if (string.IsNullOrWhiteSpace(request.FirstName))
            {
                errors.Add("First Name is required.");
            }

            if (string.IsNullOrWhiteSpace(request.LastName))
            {
                errors.Add("Last Name is required.");
            }

            // A company name must be present and must also resolve inside orgId. A lookup result
            // of 0 means it was not found there.
            if (string.IsNullOrWhiteSpace(request.CompanyName))
            {
                errors.Add(Errors["MISSING_COMPANY_NAME"]);
            }
            else if (_repo.GetCompanyIdByCompanyName(request.CompanyName, orgId) == 0)
            {
                errors.Add(Errors["INVALID_COMPANY_NAME"]);
            }

            if (string.IsNullOrWhiteSpace(request.UserType))
            {
                errors.Add(Errors["MISSING_USER_TYPE"]);
            }

            if (request.RoleIds != null)
            {
                // Role id 2 is checked by mobile number, country code and email, with 0 passed as
                // the id. Role id 1 is checked by mobile number and countryId. In both cases a
                // true result from the repository adds the "exists" error.
                if (request.RoleIds.Contains(2) && _repo.CheckIfMobileNumberEmailIsUnique(request.MobileNumber,
                        request.CountryCode, request.Email, 0)
                   )
                {
                    errors.Add(Errors["PORTAL_USER_EXISTS"]);
                }

                if (request.RoleIds.Contains(1) && _repo.CheckIfMobileNumberIsUnique(0, request.MobileNumber, countryId))
                {
                    errors.Add(Errors["APP_USER_EXISTS"]);
                }
            }

            // Sites are checked only when the raw Sites text is non-blank. A single unknown entry
            // in IncidentSites adds one error, however many entries fail.
            if (!string.IsNullOrWhiteSpace(request.Sites) && request.IncidentSites.Any(site => _repo.GetIncidentSitesIdByIncidentSites(site, orgId) == 0))
            {
                errors.Add(Errors["INVALID_INCIDENT_SITES"]);
            }

            // The messages call role 1 Subscriber and role 3 Field Staff. With RoleIds null, both
            // flags are false and no category rule applies.
            bool isSubscriber = request.RoleIds != null && request.RoleIds.Contains(1);
            bool isFieldStaff = request.RoleIds != null && request.RoleIds.Contains(3);
            // Each role on its own requires only its own category. When both roles are held, each
            // missing category gets its own "both roles" message instead.
            if (isSubscriber && !isFieldStaff && string.IsNullOrWhiteSpace(request.Appuser))
                errors.Add("App User Category(s) is mandatory when Role Subscriber is assigned.");
            if (isFieldStaff && !isSubscriber && string.IsNullOrWhiteSpace(request.FieldStaff))
                errors.Add("Field Staff Category(s) is mandatory when Role Field Staff is assigned.");
            if (isSubscriber && isFieldStaff)
            {
                if (string.IsNullOrWhiteSpace(request.Appuser))
                    errors.Add("App User Category(s) is mandatory when both Role Subscriber and Field Staff are assigned.");

                if (string.IsNullOrWhiteSpace(request.FieldStaff))
                    errors.Add("Field Staff Category(s) is mandatory when both Role Subscriber and Field Staff are assigned.");
            }

            // Contract dates apply to any non-blank user type other than "Employee", compared
            // case-insensitively. A blank type was already reported above and skips these checks.
            // For example, "Contractor" with a start date after its end date gets
            // INVALID_CONTRACT_PERIOD.
            if (!string.IsNullOrWhiteSpace(request.UserType) && !request.UserType.Equals("Employee", StringComparison.OrdinalIgnoreCase))
            {
                if (!request.ContractStartedOn.HasValue)
                {
                    errors.Add(Errors["MISSING_CONTRACT_START"]);
                }

                if (!request.ContractEndsOn.HasValue)
                {
                    errors.Add(Errors["MISSING_CONTRACT_END"]);
                }

                if (request.ContractStartedOn.HasValue && request.ContractEndsOn.HasValue && request.ContractStartedOn.Value > request.ContractEndsOn.Value)
                {
                    errors.Add(Errors["INVALID_CONTRACT_PERIOD"]);
                }
            }

            return errors.Count() <= 0;
        }

        public string FormatString(string tempData)
        {
            // Removes double quotes, turns the escaped "\/" into "/", strips carriage returns and
            // line feeds, then trims. A null argument throws on the first Replace call.
            tempData = tempData.Replace("\"", string.Empty).Replace("\\/", "/").Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\r\n", string.Empty).Replace("\n\r", string.Empty).Trim();
            return tempData;
        }
        /// <summary>
        /// Column names double as the export headers. Each import record becomes one row, in list
        /// order, with its collected error text in "Error(s)".
        /// </summary>
        public DataTable ConvertUsersWithErrorsToDataTable(List<ImportDBO> users)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("First Name");
            dataTable.Columns.Add("Last Name");
            dataTable.Columns.Add("Email ID");
            dataTable.Columns.Add("Country Code");
            dataTable.Columns.Add("Company Name");
            dataTable.Columns.Add("Address");
            dataTable.Columns.Add("WhatsApp number");
            dataTable.Columns.Add("Mobile number");
            dataTable.Columns.Add("Role(s)");
            dataTable.Columns.Add("App User Category(s)");
            dataTable.Columns.Add("Field Staff Category(s)");
            dataTable.Columns.Add("Ticket Sites");
            dataTable.Columns.Add("Error(s)");
            dataTable.Columns.Add("User Type");
            dataTable.Columns.Add("Contract Started On");
            dataTable.Columns.Add("Contract Ends On");
            dataTable.Columns.Add("MIMETO Role(s)");

            // A single variable is reused, but each pass gets a fresh row from NewRow before that
            // row is added.
            DataRow dataRow = null;

            for (int i = 0; i < users.Count; i++)
            {
                dataRow = dataTable.NewRow();
                dataRow["First Name"] = users[i].FirstName;
                dataRow["Last Name"] = users[i].LastName;
                dataRow["Email ID"] = users[i].Email;
                dataRow["Country Code"] = users[i].CountryCode;
                dataRow["Company Name"] = users[i].CompanyName;
                dataRow["Address"] = users[i].Address;
                dataRow["WhatsApp number"] = users[i].WhatsAppNumber;
                dataRow["Mobile number"] = users[i].MobileNumber;
                dataRow["Role(s)"] = users[i].Roles;
                dataRow["App User Category(s)"] = users[i].Appuser;
                dataRow["Field Staff Category(s)"] = users[i].FieldStaff;
                dataRow["Ticket Sites"] = users[i].Sites;
                dataRow["Error(s)"] = users[i].Errors;
                dataRow["User Type"] = users[i].UserType;
                dataRow["Contract Started On"] = users[i].ContractStartedOn;
                dataRow["Contract Ends On"] = users[i].ContractEndsOn;
                // The MIMETO role value is written through string.Join with a semicolon separator.
                dataRow["MIMETO Role(s)"] = string.Join(";", users[i].MimetoRoleId);
                dataTable.Rows.Add(dataRow);
            }
            return dataTable;
        }

        /// <summary>
        /// Returns a response that starts as Fail, so every early return without a status change is
        /// a failure. The password must be present first, or the result carries HTTP 400. After
        /// that, email is tried before UserUid, and UserUid before country code plus mobile number.
        /// </summary>
        public async Task<BaseResponse> AppLogin(LoginRequest loginRequest)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                UserDBO user = new UserDBO();
                if (!string.IsNullOrWhiteSpace(loginRequest.AppPassword))
                {
                    //login with email and password
                    if (!string.IsNullOrWhiteSpace(loginRequest.Email))
                    {
                        user = _repo.GetAppUserByEmailPassword(loginRequest.Email, loginRequest.AppPassword);
                    }

                    else if (!string.IsNullOrWhiteSpace(loginRequest.UserUid))
                    {
                        user = _repo.GetAppUserByUidPassword(loginRequest.UserUid, loginRequest.AppPassword);
                    }

                    //login with mobile number and password
                    else if (!string.IsNullOrWhiteSpace(loginRequest.CountryCode) &&
                        !string.IsNullOrWhiteSpace(loginRequest.MobileNumber))
                    {
                        user = _repo.GetAppUserByMobilePassword(loginRequest.CountryCode, loginRequest.MobileNumber, loginRequest.AppPassword);
                    }
                    else
                    {
                        // No HttpStatusCode is set here, unlike the missing-password branch.
                        response.Message = "Required params missing.";
                        return response;
                    }
                }
                else
                {
                    response.Message = "Password missing.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A lookup that finds no matching credentials returns null and maps to
                // FailedLogin.
                if (user == null)
                {
                    response.ErrorCode = ErrorCode.FailedLogin;
                    return response;
                }

                bool isFieldStaffMember = false;
                bool showAllIncidents = false;

                string tokenSalt = AppConfig.Get("JWT_SALT");
                int tokenValidity = 0;

                // Any RememberMe value other than false uses the longer remember-me setting. If a
                // setting is absent, Convert.ToInt32 of null gives 0.
                if (loginRequest.RememberMe == false)
                {
                    tokenValidity = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);
                }
                else
                {
                    tokenValidity = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY_REMEMBER_ME"]);
                }

                var userDetails = _repo.GetAppUserDetailsById(user.Id);
                var userOrgId = _repo.GetAppUserOrganisationId(user.Id);
                // A bot login is recognised only by UserUid being exactly "BOT_USER".
                var isBotUser = !string.IsNullOrWhiteSpace(loginRequest.UserUid) && loginRequest.UserUid == "BOT_USER";
                // The client IP is captured only for bot users or users with an organisation, and
                // null is passed otherwise. The last-signed update runs before the membership
                // check below, so a non-member is still updated, with null.
                var account = isBotUser || userOrgId != null ? ClientIpHelper.GetClientIp(HttpContext.Current.Request) : null;
                _repo.UpdateLastSignedApp(user.Id.Value, account);
                // The organisation roles are serialised to JSON and embedded in the token.
                var userOrgRoles = _repo.GetOrgRolesByUserId(user.Id.Value);

                // The bot path skips the organisation, package and password-expiry steps. It
                // returns only the id, the token and the display name.
                if (isBotUser)
                {
                    // A new GUID is both passed to the token generator and saved with the user id
                    // through SaveJti.
                    string sid = Guid.NewGuid().ToString();
                    string token = JWTHelper.GenerateToken(user.Id.Value, tokenValidity, tokenSalt,
                                JsonConvert.SerializeObject(userOrgRoles), sid, false, true);
                    await _jwtRepo.SaveJti(sid, user.Id.Value);

                    response.Data = new BaseResponseData
                    {
                        Login = new LoginResponse
                        {
                            UserId = user.Id.Value,
                            Token = token,
                            DisplayName = userDetails.DisplayName
                        }
                    };

                    response.Status = ResponseStatus.Success;
                }
                else
                {
                    // A non-bot user who belongs to no organisation gets UserNotATeamMember, with
                    // no token issued.
                    if (userOrgId == null)
                    {
                        response.ErrorCode = ErrorCode.UserNotATeamMember;
                        return response;
                    }

                    var activeInvoice = _repo.GetActiveInvoice(userOrgId.OrganisationId);
                    PackagesDBO packageData = new PackagesDBO();
                    // Without an active invoice, the latest invoice's package is returned, marked
                    // expired and with an empty feature list. If there is no latest invoice
                    // either, reading PackageId throws and the catch block returns Error.
                    if (activeInvoice == null)
                    {
                        activeInvoice = _repo.GetLatestInvoice(userOrgId.OrganisationId);
                        packageData = _repo.GetCurrentPackage(activeInvoice.PackageId);
                        packageData.IsExpired = true;
                        packageData.Features = new List<FeaturesDBO>();
                    }
                    else
                    {
                        //update organisation active invoice when there is a valid active invoice 
                        new OrganisationRepo(_conn).UpdateOrganisationInvoiceId(userOrgId.OrganisationId, activeInvoice.Id);
                        // This branch runs after the active invoice has been recorded on the
                        // organisation. Features are loaded only for a package that has not
                        // expired.
                        packageData = _repo.GetCurrentPackage(activeInvoice.PackageId);
                        packageData.IsExpired = false;
                        packageData.Features = _repo.GetUserPackageFeatures(packageData.Id);
                    }
                    // The highest package of the organisation is attached whether or not the
                    // current package has expired.
                    packageData.HighestPackageId =
                        _repo.GetHighestPackageId(userOrgId.OrganisationId); //Bring the highest package of organisation
                    isFieldStaffMember = _repo.VerifyWhetherUserIsFieldStaff(user.Id);
                    showAllIncidents = await _repo.GetShowAllIncidentsFlag(user.Id);

                    bool isOwner = _repo.VerifyWhetherUserIsOwnerOfAnyOrganisation(user.Id);
                    var sites = _repo.GetIncidentSiteByUserId(user.Id.Value);
                    new OrganisationRepo(_conn).UpdateOrganisationLastLoginAt(userOrgId.OrganisationId);
                    // Device migration runs only when IsTelmevo is true.
                    if (loginRequest.IsTelmevo == true)
                    {
                        this.MigrateUserDevicesToTelmevoPlatform(user.Id.Value);
                    }
                    UserDBO detailsUser = this._repo.GetUserDetailsById(user.Id);
                    List<int> userOrgIds = _repo.GetUserOrganisationIds(user.Id);

                    DateTime? portalPwdChangedOn = detailsUser.PortalPasswordLastChangedOn;
                    DateTime? appPwdChangedOn = detailsUser.AppPasswordLastChangedOn;

                    bool isPortalPwdExpired = false;
                    bool isAppPwdExpired = false;

                    // Checks password age against every organisation of the user that has positive
                    // retention days. A flag set to true stays true, so the strictest organisation
                    // wins. For example, with retention days of 120 and then 60, a password
                    // changed 90 days ago is marked expired at the second organisation. The loop
                    // stops once both flags are true.
                    if (userOrgIds != null && userOrgIds.Any())
                    {
                        foreach (var orgId in userOrgIds)
                        {
                            int retentionDays = _repo.GetPwdRetentionDays(orgId);
                            if (retentionDays > 0)
                            {
                                // A missing change date, or DateTime.MinValue, never counts as
                                // expired.
                                if (!isPortalPwdExpired && portalPwdChangedOn.HasValue && portalPwdChangedOn.Value != DateTime.MinValue)
                                {
                                    // Days keeps only the whole days. A change 59 days and 23
                                    // hours ago counts as 59, so a 60-day limit is not reached
                                    // yet.
                                    isPortalPwdExpired = (DateTime.UtcNow - portalPwdChangedOn.Value).Days >= retentionDays;
                                }
                                if (!isAppPwdExpired && appPwdChangedOn.HasValue && appPwdChangedOn.Value != DateTime.MinValue)
                                {
                                    isAppPwdExpired = (DateTime.UtcNow - appPwdChangedOn.Value).Days >= retentionDays;
                                }

                                if (isPortalPwdExpired && isAppPwdExpired)
                                    break;
                            }
                        }
                    }
                    // The token is built the same way as on the bot path, with a fresh id saved
                    // for this user.
                    string sid = Guid.NewGuid().ToString();
                    string token = JWTHelper.GenerateToken(user.Id.Value, tokenValidity, tokenSalt,
                                JsonConvert.SerializeObject(userOrgRoles), sid, false, true);
                    await _jwtRepo.SaveJti(sid, user.Id.Value);


                    response.Data = new BaseResponseData
                    {
                        Login = new LoginResponse
                        {
                            UserId = user.Id.Value,
                            Token = token,
                            DisplayName = userDetails.DisplayName,
                            OrganisationId = userOrgId.OrganisationId,
                            IsFieldStaff = isFieldStaffMember,
                            IsOwner = isOwner,
                            IncidentSites = sites,
                            isPortalPwdExpired=isPortalPwdExpired,
                            isAppPwdExpired = isAppPwdExpired,
                            ShowAllIncidents= showAllIncidents
                        },
                        Package = packageData
                    };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the flow, including a null lookup result, ends up here. The
                // response then carries Error with a generic message, and the exception is logged.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                _logger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Lists the course batches in which userId is a participant, split into upcoming and
        /// completed. Any exception gives an Error response with a generic message.
        /// </summary>
        public BaseResponse GetActiveAndCompleteBatchesUsers(int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                CoursesRepo repo = new CoursesRepo(_conn);
                List<CoursesDBO> courses = new List<CoursesDBO>();
                List<CoursesDBO> coursesWhereUserIsWaitingForAction = new List<CoursesDBO>();
                List<CoursesDBO> coursesWhereUserHasCompleted = new List<CoursesDBO>();

                foreach (CourseBatchesDBO batch in repo.GetCourseBatchesWhereUserIsAParticipantByUserId(userId))
                {
                    // Courses are cached in the local list, so each course id is fetched from the
                    // repository at most once per call.
                    CoursesDBO course = courses.Where(existing => existing.Id == batch.CourseId).FirstOrDefault();

                    if (course == null)
                    {
                        course = repo.GetCourseById(batch.CourseId);
                        // A batch whose course cannot be found is skipped and appears in neither
                        // list.
                        if (course == null) continue;
                        courses.Add(course);
                    }

                    //create a copy of CoursesDBO
                    CoursesDBO copy = (CoursesDBO)course.ShallowCopy();
                    copy.UserBatch = batch;

                    // A batch waiting for attendance counts as upcoming unless this participant's
                    // status is Completed. Any other batch status except Canceled counts as
                    // completed, and canceled batches are dropped.
                    if (batch.BatchStatus == CourseBatchStatus.WaitingForAttendance)
                    {
                        if (batch.BatchParticipantsStatus != BatchStatus.Completed)
                        {
                            coursesWhereUserIsWaitingForAction.Add(copy);
                        }

                        else
                        {
                            coursesWhereUserHasCompleted.Add(copy);
                        }
                    }
                    else if (batch.BatchStatus != CourseBatchStatus.Canceled)
                    {
                        coursesWhereUserHasCompleted.Add(copy);
                    }
                }
                // An anonymous object is returned, with the list names UpcomingBatches and
                // CompletedBatches.
                response.Data = new { UpcomingBatches = coursesWhereUserIsWaitingForAction, CompletedBatches = coursesWhereUserHasCompleted };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                _exceptionLogger.Error(ex);
            }
            return response;
        }
    }
}
