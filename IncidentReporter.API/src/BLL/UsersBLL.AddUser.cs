/*
 * Manages an organisation's portal users and the notifications about them. AddUser first validates
 * the request. Inside one MySQL transaction it then creates or reuses a user record, syncs the
 * user's incident sites, may register the user as field staff, creates a login with a generated
 * password, and creates or upgrades the user-organisation link. After the commit it queues an
 * ADD_USER notification that carries that password. GetPortalUsers and GetCountries only read,
 * ExportUserData writes appointment and ticket CSV files and uploads them to S3, and the remaining
 * methods build Event objects and push them to the NSQ topic named in configuration. All methods
 * share the class's connection, repository and current-user details.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using ResponseStatus = IncidentReporter.API.Models.ResponseStatus;
using IncidentReporter.API.Handlers;
using System.Data;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;


namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse that starts as Fail. The early exits keep Fail: portal limit
        /// reached, bad email format, failed validation, mobile number already a portal user, or an
        /// existing non-admin portal member. A field-staff insert failure or any exception gives
        /// Error, and only the end of the normal path sets Success. The orgId argument keys the
        /// field-staff record and the site and division lookups. The limit check, the portal-user
        /// check and the organisation link use _currentUserDetails.OrgId instead.
        /// </summary>
        public async Task<BaseResponse> AddUser(int orgId, AddUserRequest regRequest)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch block can roll back. It stays null until
            // validation has passed and the transaction is begun, so a failure during validation
            // has nothing to roll back.
            MySqlTransaction transaction = null;
            try
            {
                int countryId = 0; int userId = 0;
                  int whatsAppcountryId = 0;UserDBO user = null;


                // The limit is checked before any request validation, so a full organisation is
                // rejected even when the request is also malformed.
                if (!ValidatePortalUsersCount(_currentUserDetails.OrgId, response))
                {
                    response.ErrorCode = ErrorCode.PortalUsersLimitExceeded;
                    return response;
                }
                // The format check only runs on a non-blank email; a blank one passes here and is
                // then rejected as required by ValidateAddUserRequest.
                if (!String.IsNullOrWhiteSpace(regRequest.Email))
                {
                    if (!IsValidEmail(regRequest.Email))
                    {
                        response.ErrorCode = ErrorCode.InvalidEmailFormat;
                        return response;
                    }
                }

                // Besides validating, this fills the resolved country ids and, when the mobile
                // number already belongs to a user, that user's id. It also strips leading zeros
                // from regRequest.MobileNumber, and the user insert and notification below use
                // that trimmed value.
                if (!ValidateAddUserRequest(regRequest, response, out countryId, out whatsAppcountryId, out userId))
                {
                    return response;
                }
                string originalPassword = string.Empty;
                // The transaction is begun only once validation has passed; the finally block
                // closes the connection on every exit, including the early returns below.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                UserLoginDBO userLogin = new UserLoginDBO();
                // userId 0 means no existing user matched the mobile number, so a new user record
                // is built. Otherwise the existing user is reused and only checked for an existing
                // portal membership in the caller's organisation.
                if (userId == 0)
                {
                    user = new UserDBO
                    {
                        FirstName = regRequest.FirstName,
                        LastName = regRequest.LastName,
                        CountryId = countryId,
                        MobileNumber = regRequest.MobileNumber
                    };
                    if (!string.IsNullOrWhiteSpace(regRequest.Email))
                    {
                        user.Email = regRequest.Email;
                    }
                    user.Address = regRequest.Address;
                    user.Pincode = regRequest.Pincode;
                    user.Country = regRequest.Country;
                    user.City = regRequest.City;
                    user.WhatsAppCountryId = whatsAppcountryId;
                    user.WhatsAppCountryCode = regRequest.WhatsAppCountryCode;
                    if (!string.IsNullOrWhiteSpace(regRequest.UserUid))
                    {
                        user.UserUid = regRequest.UserUid;
                    }
                    // The generated id becomes userId, which the site, field-staff and login steps
                    // below key on.
                    user.Id = _repo.InsertUser(user);
                    if (user.Id.HasValue) { userId = user.Id.Value; }
                }
                else
                {
                    // A non-null result means the matched user is already a portal user of this
                    // organisation, and the request is refused before anything is written.
                    int? regUpdatedUserId = _repo.CheckPortalUserByOrgIdUserId(_currentUserDetails.OrgId, userId);
                    if (regUpdatedUserId.HasValue)
                    {
                        response.ErrorCode = ErrorCode.EmailAlreadyExists;
                        response.Message = "The entered Mobile number is already in use as portal user.";
                        _logger.Error("The entered Mobile number is already in use as portal user.");
                        response.Status = ResponseStatus.Fail;
                        return response;
                    }

                }
                // Site sync: assigned ids missing from the request are deleted, and requested ids
                // not yet assigned are inserted. Example: assigned {1, 2, 3} and requested {2, 4}
                // give removedLocationIds {1, 3} and one insert for 4. A null IncidentSites skips
                // both loops and leaves every assignment untouched.
                var assignedLocationIds = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, userId);
                var removedLocationIds = new List<int>();

                // Iterate through each existing locationId assigned to a user
                if (assignedLocationIds != null && regRequest.IncidentSites != null)
                {
                    // Each assigned id is compared against every requested site, so this pass
                    // costs assigned times requested comparisons.
                    foreach (var assginedLocationId in assignedLocationIds)
                    {
                        bool found = false;

                        // Iterate through each new locationId
                        foreach (var incSite in regRequest.IncidentSites)
                        {
                            // If the locationId matches, mark it as found
                            if (assginedLocationId == incSite.Id)
                            {
                                found = true;
                                break;
                            }
                        }

                        // If no match is found, the location is to be removed
                        if (!found)
                            removedLocationIds.Add(assginedLocationId);
                    }
                }
                // Iterating on list of incident sites sent in request and adding a record for each incident site in incident_site table if it does not already exist
                if (regRequest.IncidentSites != null)
                {
                    // Iterate through each locationId
                    foreach (var incSite in regRequest.IncidentSites)
                    {
                        // When assignedLocationIds is null no id counts as found, so every
                        // requested site goes on to the per-row check below.
                        bool found = false;

                        // Iterate through each existing locationId
                        if (assignedLocationIds != null)
                        foreach (var assginedLocationId in assignedLocationIds)
                        {
                            // If the locationId matches, mark it as found
                            if (assginedLocationId == incSite.Id)
                            {
                                found = true;
                                break;
                            }
                        }

                        // If no match is found, add the incident site
                        if (!found && _repo.GetIncidentSiteByUserIdAndLocationId(userId, incSite.Id) == null)
                            _repo.InsertIncidentSites(incSite.Id, userId);

                    }
                }

                // Deletion runs after the inserts and only when at least one id was dropped, so an
                // empty list never reaches the repository.
                if (removedLocationIds.Count > 0)
                {
                    _repo.DeleteIncidentSitesByLocationIds(removedLocationIds, userId);
                }
                //Adding the field staff to organisation_field_staff
                if (regRequest.IsFieldStaff.HasValue && regRequest.IsFieldStaff.Value && orgId > 0 && userId >0)
                {
                    var orgFieldUser = new OrganisationFieldStaffDBO()
                    {
                        OrganisationId = orgId,
                        UserId = userId
                    };
                    try
                    {
                        // A negative return ends the call with Error before the login is created
                        // and before the commit. An exception from the insert instead is logged
                        // and swallowed, and AddUser carries on.
                        if (_repo.InsertOrgFieldStaff(orgFieldUser) < 0)
                        {
                            response.Status = ResponseStatus.Error;
                            var exMsg = $"Was not able to add new record in organisation_field_staff";
                            response.Message = exMsg;
                            _exceptionLogger.Error(exMsg);
                            return response;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, "AddUser");
                        _logger.Error(ex.StackTrace);
                    }
                }
                // userId is positive in both branches whenever an id exists. user.Id is read only
                // when userId is still 0, which can only happen on the new-user branch, where user
                // was assigned.
                userLogin = new UserLoginDBO
                {
                    UserId = userId > 0 ? userId : user.Id
                };
                if (!string.IsNullOrWhiteSpace(regRequest.Email))
                {
                    userLogin.Email = regRequest.Email;
                }
                if (!string.IsNullOrWhiteSpace(regRequest.UserUid))
                {
                    userLogin.UserUid = regRequest.UserUid;
                }
                /** Generate Password and save to userLogin table by calling InsertUserLoginDetails **/
                userLogin.Password = PasswordHelper.GenerateRandomPassword();
                // originalPassword holds the generated value for the ADD_USER notification sent
                // after the commit.
                originalPassword = userLogin.Password;

                // Insert the user login details
                userLogin.Id = _repo.InsertUserLoginDetails(userLogin);

                // Get the userOrganisation record 
                UserOrganisationDBO userOrganisation = _repo.GetUserOrganisation(userLogin.UserId.Value, _currentUserDetails.OrgId);

                // If there is no record, create new userOrganisation record with isPortalUser set to true and role as member
                if (userOrganisation == null)
                {
                    // A fresh link is created as verified, portal-enabled and Member. The
                    // request's select-all flags are applied only in this branch, not when an
                    // existing link is upgraded.
                    userOrganisation = new UserOrganisationDBO
                    {
                        OrganisationId = _currentUserDetails.OrgId,
                        UserId = userLogin.UserId,
                        UserLoginId = userLogin.Id,
                        VerificationStatus = VerificationStatus.Verified,
                        IsPortalUser = true,
                        Role = Role.Member,
                        IsSelectAll = regRequest.IsSelectAll,
                        IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                    };
                    userOrganisation.Id = _repo.InsertUserOrganisation(userOrganisation);
                }
                // If a non-admin record is already a portal user, return to API level returning the message that user exists
                else if (userOrganisation.Role != Role.Admin && userOrganisation.IsPortalUser == true)
                {
                    // Status stays Fail and the commit below is skipped.
                    response.Message = "User already exists in given organisation.";
                    return response;
                } // Otherwise update the role to member 
                else
                {
                    // Update the userOrganisation object
                    userOrganisation.Role = Role.Member;
                    // Reached when the existing link is an Admin, or is not yet marked as a portal
                    // user. Either way the role becomes Member and the new login is linked. The
                    // Success set on a positive update count is set again at the end in any case.
                    userOrganisation.IsPortalUser = true;
                    userOrganisation.UserLoginId = userLogin.Id;

                    // Update the isPortalUser flag in userOrganisation record of the user if record already exists
                    if (_repo.UpdateIsPortalStatus(userOrganisation) > 0)
                        response.Status = ResponseStatus.Success;
                }
                // Commit happens before the organisation, site and division lookups and before
                // queueing, so a failure after this point reports an error although the user is
                // already saved; the rollback in the catch block is skipped once committed.
                transaction.Commit();
                transaction = null;
                // Fetching the required data from database
                OrganisationDBO org =  await new OrganisationRepo(_conn).GetOrgById(_currentUserDetails.OrgId);
                List<IncidentSitesDBO> incidentSites = await _repo.GetIncidentSiteByUserIdOrgId(userId,orgId);
                List<UserDivisionDBO> divisionNames = new DivisionsRepo(_conn).GetDistinctUserOrgDivisionsDetails(orgId, userId);
                // Names are joined with a comma and a space: sites "North" and "South" give
                // "North, South", and no sites give an empty string. Divisions are joined the same
                // way.
                var incSiteNames = incidentSites != null && incidentSites.Count > 0
                                         ? string.Join(", ", incidentSites.Select(site => site.LocationName).ToList())
                                         : string.Empty;
                var divisions = divisionNames != null && divisionNames.Count > 0 ? string.Join(", ", divisionNames.Select(division => division.DivisionName).ToList()) : string.Empty;

                // Selecting the preferred WhatsApp number
                var whatsAppNumber = GetPreferredWhatsAppNumber(regRequest.WhatsAppCountryCode, regRequest.WhatsAppNumber, regRequest.CountryCode, regRequest.MobileNumber);

                // Adding the event to notification topic
                AddUserEventToQueue(org.OrganisationName, (regRequest.FirstName + " " + regRequest.LastName), regRequest.Email, originalPassword, Events.ADD_USER.ToString(), divisions, incSiteNames, null, whatsAppNumber, null, org.Id ?? 0, regRequest.CountryCode + regRequest.MobileNumber);
                // Cleared after queueing, so the generated password reaches the notification but
                // not the API response. The queued event passes oldEmail and userUid as null and
                // org.Id or 0. Its mobile value joins the raw country code with the zero-trimmed
                // number, so "44" and "7700" give "447700".
                userLogin.Password = null;
                response.Data = new BaseResponseData { UserLoginDetails = userLogin };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Any exception, including one from opening the connection, rolls back the
                // transaction if it was begun and not yet committed. The caller gets a generic
                // message, while the details go to LogError.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "AddUser");
            }
            finally
            {
                // Closing here covers every early return in the try, including those that leave
                // the transaction uncommitted.
                _conn.Close();
            }
            return response;

        }
        private static bool IsValidEmail(string email)
        {
            // Regular expression for email validation
            string regexPattern = @"^[a-zA-Z0-9._-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,4}$";

            return Regex.IsMatch(email, regexPattern);
        }
        /// <summary>
        /// Runs its checks in a fixed order and stops at the first failure. It names the failing
        /// field in an anonymous object in response.Data, or sets EmailAlreadyExists for a known
        /// email. The out values are zeroed first because C# requires them assigned on every path,
        /// so a failed call returns zeros.
        /// </summary>
        private bool ValidateAddUserRequest(AddUserRequest request, BaseResponse response, out int countryId, out int whatsAppCountryId, out int userId)
        {
            countryId = 0;
            whatsAppCountryId = 0;
            userId = 0;
            if (string.IsNullOrWhiteSpace(request.Email))
            {
                response.Data = new { Email = "Email is required." };
                return false;
            }
            if (string.IsNullOrWhiteSpace(request.FirstName))
            {
                response.Data = new { FirstName = "FirstName is required." };
                return false;
            }

            if (string.IsNullOrWhiteSpace(request.LastName))
            {
                response.Data = new { LastName = "LastName is required." };
                return false;
            }
            if (!string.IsNullOrWhiteSpace(request.CountryCode))
            {
                // A lookup result of 0 is taken as an unknown code. A blank code is allowed and
                // leaves countryId at 0.
                countryId = _repo.GetCountryIdByCountryCode(request.CountryCode);
                if (countryId == 0)
                {
                    response.Data = new { CountryCode = "Please Enter Valid Country Code." };
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(request.WhatsAppCountryId))
            {
                // WhatsAppCountryId carries a code string and is resolved through the same
                // country-code lookup as CountryCode.
                whatsAppCountryId = _repo.GetCountryIdByCountryCode(request.WhatsAppCountryId);
                if (whatsAppCountryId == 0)
                {
                    response.Data = new { WhatsAppCountryId = "Please Enter Valid Whatsapp Country Code." };
                    return false;
                }
            }
            // Any existing login with this email rejects the request, so an existing user can only
            // be reused through the mobile-number match below.
            if (_repo.GetUserLogin(request.Email) != null)
            {
                response.ErrorCode = ErrorCode.EmailAlreadyExists;
                return false;
            }
            if (!string.IsNullOrWhiteSpace(request.MobileNumber))
            {
                // Leading zeros are removed before the lookup and written back to the request, so
                // "007700" becomes "7700" for the lookup, the insert and the notification.
                request.MobileNumber = request.MobileNumber.TrimStart('0');
                var userbyMobileNumber = _repo.GetUserIDByMobileNumber(request.MobileNumber, request.CountryCode);
                if (userbyMobileNumber != null)
                {
                    // A match is not an error: its id is returned so AddUser attaches the new
                    // login to that user instead of creating one.
                    userId = userbyMobileNumber.Id.Value;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills in filter defaults, limits the organisations to those the caller owns and turns
        /// the page number into a row offset. It then loads each user's incident sites with one
        /// query per user.
        /// </summary>
        public async Task<BaseResponse> GetPortalUsers(UsersFilter usersFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing setting converts to 0, and then any positive page limit is capped to
                // 0.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int recordCount = 0;
                List<UserDBO> userData = new List<UserDBO>();
                if (usersFilter == null) { usersFilter = new UsersFilter(); }
               
                if (usersFilter.OrgId == null)
                    usersFilter.OrgId = _currentUserDetails.OwnedOrgs;
                // The default location list comes from the current user's accessible sites in the
                // first requested (or owned) organisation, taken before the intersection below.
                if (usersFilter.LocationId == null || !usersFilter.LocationId.Any())
                    usersFilter.LocationId = new IncidentsRepo(_conn).GetUserAccessibleSites(usersFilter.OrgId.FirstOrDefault(),_currentUserDetails.CurentUserId);

                // Requested organisations the caller does not own are dropped: owned {1, 2} and
                // requested {2, 5} leave {2}.
                usersFilter.OrgId = _currentUserDetails.OwnedOrgs.Intersect(usersFilter.OrgId).ToList();
                usersFilter.PageLimit = usersFilter.PageLimit > maxPageLimit ? maxPageLimit : usersFilter.PageLimit;
                // PageNumber now holds a row offset: page 3 with limit 20 gives 40, and page 1
                // gives 0.
                usersFilter.PageNumber = (usersFilter.PageNumber - 1) * usersFilter.PageLimit;
                userData = _repo.GetPortalUsers(usersFilter.OrgId, usersFilter, out recordCount);
                foreach (var userObj in userData)
                {
                    // Id and OrganisationId are read with .Value, so a row lacking either throws
                    // and the whole call reports Error.
                    List<IncidentSitesDBO> incidentSites = await _repo.GetIncidentSiteByUserIdOrgId(userObj.Id.Value, userObj.OrganisationId.Value);
                    userObj.IncidentSites = incidentSites;
                }
                List<UserDBO> users = userData;
                // Because PageNumber is now an offset, the total is left out only when both offset
                // and limit are 0 or below, for example a limit of 0; any positive limit includes
                // TotalNumberOfRecords.
                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData { Users = users, TotalNumberOfRecords = recordCount };
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { Users = users };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetPortalUsers");
            }
            return response;

        }

        /// <summary>
        /// A null list from the repository leaves the response as Fail with no message, while an
        /// empty list still counts as Success.
        /// </summary>
        public BaseResponse GetCountries()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                List<CountryDBO> countries = _repo.GetCountries();
                if (countries != null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData { Countries = countries };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetCountries");
            }
            return response;
        }

        /// <summary>
        /// Reports whether the organisation's portal-user count is still below its limit. With a
        /// limit of 10, a count of 10 returns false and a count of 9 returns true.
        /// </summary>
        public bool ValidatePortalUsersCount(int orgId, BaseResponse response)
        {
            var maxPortalUsers = _repo.GetPortalUsersLimit(orgId);
            var currPortalUsers = _repo.GetPortalUsersCount(orgId);

            // Check if current portal users count has reached or exceeded the maximum portal users count
            if (currPortalUsers >= maxPortalUsers)
                return false;
            return true;
        }

        /// <summary>
        /// Exports the caller's appointments and up to 500 tickets as two CSV files. Each table is
        /// written under the application root through MapPath, uploaded to S3 under the same
        /// relative path, and that relative path is returned in AllFilePath. The response starts as
        /// Success, and only the catch changes it to Error.
        /// </summary>
        public BaseResponse ExportUserData()
        {

            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                OrganisationRepo orgRepo = new OrganisationRepo(_conn);
                AppointmentsBLL appointmentsBll = new AppointmentsBLL(_conn.ConnectionString, _currentUserDetails);
                AppointmentsFilter appointmentsFilter = new AppointmentsFilter();
                AppointmentsRepo appointmentsRepo = new AppointmentsRepo(_conn);
                // Connected organisations are used, falling back to owned ones when null. The
                // ticket export resolves its organisations the same way, so both exports use the
                // same first organisation.
                appointmentsFilter.OrgId = _currentUserDetails.ConnectedOrgs;
                appointmentsFilter.UserId = _currentUserDetails.CurentUserId;
                List<string> allfilepaths = new List<string>();
                int recordCount = 0;
                if (appointmentsFilter.OrgId == null)
                    appointmentsFilter.OrgId = _currentUserDetails.OwnedOrgs;
                List<AppointmentDBO> appointments = appointmentsRepo.GetAppointments(
                                                                appointmentsFilter.OrgId,
                                                                appointmentsFilter.PageNumber,
                                                                appointmentsFilter.PageLimit,
                                                                appointmentsFilter.SearchTerm,
                                                                appointmentsFilter.SortingColumn,
                                                                appointmentsFilter.SortingOrder,
                                                                appointmentsFilter.FromDate,
                                                                appointmentsFilter.ToDate,
                                                                appointmentsFilter.LocationId,
                                                                appointmentsFilter.UserId,
                                                                out recordCount
                                                                );
                var appointmentsDataTable = appointmentsBll.ConvertAppointmentsToDataTable(appointments);

                // The file timestamp uses the first organisation's time zone, and both file names
                // share this one local time.
                var timeZone = orgRepo.GetTimeZoneByOrgId(appointmentsFilter.OrgId.FirstOrDefault());
                var localTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                var appExportedFileName = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];

                var appExportedFileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The name is the fixed prefix, then localTime formatted with
                // EXPORTED_FILE_DATE_FORMAT, then ".csv", placed inside EXPORTS_FOLDER; the ticket
                // file follows the same pattern in INCIDENTS_EXPORTS_FOLDER.
                var appRelativeFileName = Path.Combine(appExportedFileName,
                                       string.Format("{0}{1}{2}", "TELMEVO_UserAppointments_",
                                       localTime.ToString(appExportedFileDateFormat), ".csv"));

                // MapPath goes through HttpContext.Current, so this runs only within an HTTP
                // request.
                var appFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", appRelativeFileName));
                ExcelHelper.WriteDataToCSV(appointmentsDataTable, appFilePath);
                // Save file to AWS S3 and close streams
                AttachmentsHelper.UploadFileToS3(appFilePath, appRelativeFileName);

                allfilepaths.Add(appRelativeFileName);
                #region tickets export
                IncidentsBLL incidentsBll = new IncidentsBLL(_connectionString, _currentUserDetails);
                IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
                IncidentsFilter incidentsFilter = new IncidentsFilter();
                incidentsFilter.OrgId = _currentUserDetails.ConnectedOrgs;
                if (incidentsFilter.OrgId == null)
                    incidentsFilter.OrgId = _currentUserDetails.OwnedOrgs;
                incidentsFilter.UserId = _currentUserDetails.CurentUserId;
                // Only the first page of 500 tickets is exported. recordCount from the
                // appointments query is overwritten here and does not drive any further paging.
                incidentsFilter.PageLimit = 500;
                incidentsFilter.PageNumber = 1;
                List<IncidentDBO> incidents = incidentsRepo.Get(incidentsFilter, out recordCount);

                foreach (var incident in incidents)
                {
                    // Attachments are loaded with one query per ticket before the table is built.
                    var attachments = incidentsRepo.GetIncidentAttachments((int)incident.Id);
                    incident.IncidentAttachments = attachments;
                }
                var incidentAnotherName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName
                    ((int)appointmentsFilter.OrgId.FirstOrDefault(), "Tickets");
                // Each module label falls back to a default when the organisation has no custom
                // name: "Ticket" in the singular, "Departments" and "Tasks".
                if (string.IsNullOrWhiteSpace(incidentAnotherName))
                    incidentAnotherName = "Ticket";
                var departmentAnotherName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName
                   ((int)incidentsFilter.OrgId.FirstOrDefault(), "Departments");
                if (string.IsNullOrWhiteSpace(departmentAnotherName))
                    departmentAnotherName = "Departments";
                var tasksAnotherName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName
                  ((int)incidentsFilter.OrgId.FirstOrDefault(), "Tasks");
                if (string.IsNullOrWhiteSpace(tasksAnotherName))
                    tasksAnotherName = "Tasks";
                DataTable incidentsDataTable = incidentsBll.ConvertIncidentsToDataTable(incidents,
                       (int)appointmentsFilter.OrgId.FirstOrDefault(), incidentAnotherName, departmentAnotherName, tasksAnotherName);
                var relativeFileName = Path.Combine(ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"],
                string.Format("{0}{1}{2}", "TELMEVO_UserTickets_",
                localTime.ToString(appExportedFileDateFormat), ".csv"));

                var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativeFileName));
                ExcelHelper.WriteDataToCSV(incidentsDataTable, filePath);
                // Save file to AWS S3 and close streams
                AttachmentsHelper.UploadFileToS3(filePath, relativeFileName);

                allfilepaths.Add(relativeFileName);
                #endregion

                response.Data = new BaseResponseData { ExportResponse = new ExportResponse() {AllFilePath = allfilepaths } };
                return response;

            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportUserData");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }


        /// <summary>
        /// Builds a PASSWORD_RESET event and publishes it to the topic named by
        /// NOTIFICATIONS_TOPIC_NAME. The LogInfo call comes before Password, Email and
        /// OrganisationId are added, so at that point the object holds only DisplayName.
        /// </summary>
        public void AddPasswordResetEventToQueue(string displayName, string password,  string email, int organisationId = 0)
        {
            Event notificationObject = new Event(Events.PASSWORD_RESET.ToString());
            notificationObject.Add("DisplayName", displayName);
            LogInfo("NotificationObject: {@Object}", notificationObject, "AddPasswordResetEventToQueue");
            notificationObject.Add("Password", password);
            notificationObject.Add("Email", email);
            notificationObject.Add("OrganisationId", organisationId);
            LogInfo("Pushing Password Reset Notification object to NSQ ", null, "AddPasswordResetEventToQueue");
            NsqHelper.AddToNSQ(notificationObject,
                              ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],true);
        }

        /// <summary>
        /// Falls back to 15 minutes when the setting is missing, not an integer, or not positive:
        /// "30" gives 30, while "abc", "0" and "-5" give 15.
        /// </summary>
        private int GetPasswordResetTokenValidityMinutes()
        {
            var rawTokenValidity = AppConfig.Get("PASSWORD_RESET_TOKEN_VALIDITY_MINUTES");
            if (!int.TryParse(rawTokenValidity, out int tokenValidityMinutes) || tokenValidityMinutes <= 0)
            {
                tokenValidityMinutes = 15;
            }

            return tokenValidityMinutes;
        }

        /// <summary>
        /// Email takes precedence: a user with both gets "Email", one with only a mobile number
        /// gets "Mobile", and one with neither gets null, which is still added to the event.
        /// </summary>
        private string GetPasswordResetNotificationMedium(UserDBO user)
        {
            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                return "Email";
            }

            if (!string.IsNullOrWhiteSpace(user.MobileNumber))
            {
                return "Mobile";
            }

            return null;
        }

        /// <summary>
        /// ResetPasswordLink is added only after both LogInfo calls, so it is not in the object
        /// when it is logged. UserName, token validity, medium and Email are already present then.
        /// </summary>
        private void AddForgotPasswordResetEventToQueue(UserDBO user, string resetPasswordLink, int tokenValidityMinutes)
        {
            var notificationMedium = GetPasswordResetNotificationMedium(user);

            Event notificationObject = new Event(Events.FORGOT_PASSWORD_RESET.ToString());
            notificationObject.Add("UserName", user.DisplayName);
            notificationObject.Add("TokenValidityMinutes", tokenValidityMinutes);
            notificationObject.Add("NotificationMedium", notificationMedium);
            notificationObject.Add("Email", user.Email);
            LogInfo("Pushing Forgot Password Reset Notification object to NSQ ", null, "AddForgotPasswordResetEventToQueue");
            LogInfo("NotificationObject: {@Object}", notificationObject, "AddForgotPasswordResetEventToQueue");
            notificationObject.Add("ResetPasswordLink", resetPasswordLink);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],true);
        }

        /// <summary>
        /// Follows the same pattern as the user event but carries a ReferenceId and no divisions or
        /// sites. Password, Email, WhatsAppNumber and OrganisationId are added after the log call.
        /// </summary>
        private void AddUserConsentEventToQueue(string orgName, string displayName, string email, string password, string eventName, string referenceId, string whatsAppNumber = null, int organisationId = 0)
        {
            Event notificationObject = new Event(eventName);
            notificationObject.Add("DisplayName", displayName);
            notificationObject.Add("OrganisationName", orgName);
            notificationObject.Add("ReferenceId", referenceId);
            LogInfo("NotificationObject: {@Object}", notificationObject, "AddUserConsentEventToQueue");
            notificationObject.Add("Password", password);
            notificationObject.Add("Email", email);
            notificationObject.Add("WhatsAppNumber", whatsAppNumber);
            notificationObject.Add("OrganisationId", organisationId);
            LogInfo("Pushing User Event Notification object to NSQ ", null, "AddUserConsentEventToQueue");
            NsqHelper.AddToNSQ(notificationObject,
                              ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],true);
        }



        /// <summary>
        /// Every key is added whatever its value, including nulls from the optional OldEmail,
        /// WhatsAppNumber, MobileNumber and UserUid. Only DisplayName, OrganisationName,
        /// UserDivisions and UserIncidentSites are present when the object is logged; Password and
        /// the rest come after.
        /// </summary>
        public void AddUserEventToQueue(string orgName, string displayName, string email, string password, string eventName, string userDivisions, string userIncidentSites, string oldEmail = null, string whatsAppNumber = null, string userUid = null, int organisationId = 0,string mobileNumber =null)
        {
            Event notificationObject = new Event(eventName);
            notificationObject.Add("DisplayName", displayName);
            notificationObject.Add("OrganisationName", orgName);
            notificationObject.Add("UserDivisions", userDivisions);
            notificationObject.Add("UserIncidentSites", userIncidentSites);
            LogInfo("NotificationObject: {@Object}", notificationObject, "AddUserEventToQueue");
            notificationObject.Add("Password", password);
            notificationObject.Add("OldEmail", oldEmail);
            notificationObject.Add("Email", email);
            notificationObject.Add("WhatsAppNumber", whatsAppNumber);
            notificationObject.Add("MobileNumber", mobileNumber);
            notificationObject.Add("UserUid", userUid);
            notificationObject.Add("OrganisationId", organisationId);
            LogInfo("Pushing User Event Notification object to NSQ ", null, "AddUserEventToQueue");
            NsqHelper.AddToNSQ(notificationObject,
                              ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],true);
        }

        /// <summary>
        /// Unlike AddUserEventToQueue, userUid and mobileNumber are required positional arguments
        /// and there is no OldEmail. UserUid is added before the log call, so it is part of the
        /// logged object, while Password, Email and the numbers are added afterwards.
        /// </summary>
        public void AddAppUserEventToQueue(string orgName, string displayName, string email, string password,
                                    string userUid, string mobileNumber, string eventName,
                                    string userDivisions, string userIncidentSites, string whatsAppNumber = null,
                                    int organisationId = 0)
        {
            Event notificationObject = new Event(eventName);
            notificationObject.Add("DisplayName", displayName);
            notificationObject.Add("OrganisationName", orgName);
            notificationObject.Add("UserUid", userUid);
            notificationObject.Add("UserDivisions", userDivisions);
            notificationObject.Add("UserIncidentSites", userIncidentSites);
            LogInfo("NotificationObject: {@Object}", notificationObject, "AddAppUserEventToQueue");
            notificationObject.Add("Password", password);
            notificationObject.Add("Email", email);
            notificationObject.Add("MobileNumber", mobileNumber);
            notificationObject.Add("WhatsAppNumber", whatsAppNumber);
            notificationObject.Add("OrganisationId", organisationId);
            LogInfo("Pushing App User Event Notification object to NSQ ", null, "AddAppUserEventToQueue");
            NsqHelper.AddToNSQ(notificationObject,
                              ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],true);
        }


    }
}
