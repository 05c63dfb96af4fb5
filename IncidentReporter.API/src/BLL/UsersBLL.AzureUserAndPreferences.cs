/*
 * Provisions a user arriving from Azure, manages a user's app preferences, builds a user picker
 * list for an organisation, and stores uploaded user photos and documents. InsertAzureUser maps
 * the tenant to an organisation, then opens the shared _conn and starts a transaction before it
 * creates or updates the user and their links. It then builds a JWT and an access payload of
 * sites, divisions, checklists and fellow field staff, and commits only at the end. The preference
 * methods keep preferences as a JSON string in PreferencesStr. Every method starts its
 * BaseResponse as Fail and, on an exception, returns Error with a generic message.
 */
using AutoMapper;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using FileInfo = System.IO.FileInfo;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL{
    /// <summary>
    /// Represents a class having business logic methods to handle CRUD operation for Users.
    /// </summary>
    public sealed partial class UsersBLL : BaseBLL{

        /// <summary>
        /// Inserts or updates a user coming from Azure and returns the user's token and access details.
        /// </summary>
        /// <param name="azureUser"></param>
        /// <returns></returns>
        public async Task<BaseResponse> InsertAzureUser(AzureUserDBO azureUser){
            // Each validation failure below switches the response to Error with a 400 or 404 and
            // returns before any connection is opened, so these early exits need no rollback.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySql.Data.MySqlClient.MySqlTransaction transaction = null;
            try{
                if (string.IsNullOrWhiteSpace(azureUser.TenantId)){
                    response.Message = "Tenant Id required.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (string.IsNullOrWhiteSpace(azureUser.AzureUserId)){
                    response.Message = "Azure user id is required.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The request is rejected only when country code, mobile number and email are all
                // blank, so any one of them is enough to pass this check.
                if (string.IsNullOrWhiteSpace(azureUser.CountryCode) && string.IsNullOrWhiteSpace(azureUser.MobileNumber) && string.IsNullOrWhiteSpace(azureUser.Email)){
                    response.Message = "Mobile Number or Email is required.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // countryId stays 0 when no country code is sent, and that 0 is what the user
                // lookup receives.
                int countryId = 0;
                if (!string.IsNullOrWhiteSpace(azureUser.CountryCode)){
                    countryId = _repo.GetCountryIdByCountryCode(azureUser.CountryCode);
                    // The repo returns 0 when the code is unknown, so a non-blank but unmatched
                    // code is refused here.
                    if (countryId == 0){
                        response.Message = "Please Enter Valid Country Code.";
                        response.Status = ResponseStatus.Error;
                        response.HttpStatusCode = 400;
                        return response;
                    }
                }
                // The tenant id decides which organisation the user joins; 0 means no organisation
                // matched, which is answered with 404.
                int orgId = _repo.GetOrgIdByTenantId(azureUser.TenantId);
                if (orgId == 0){
                    response.Message = "Tenant Id doesn't belong to any organisation.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }
                // The divisions repo is built on the same _conn that is opened next, so its reads
                // and writes run on that one connection.
                DivisionsRepo divisionsRepo = new DivisionsRepo(_conn);
                _conn.Open();
                // The transaction starts only after validation. Before this line transaction is
                // null, which is why the catch block uses a null-conditional rollback.
                transaction = _conn.BeginTransaction();
                // Looks up an existing user by email or mobile plus country id; null sends the
                // code down the create branch.
                UserDBO user = _repo.GetUserByEmailOrMobileOrUid(azureUser.Email, azureUser.MobileNumber, countryId);
                if (user == null){
                    // Blank incoming fields are stored as empty strings rather than null, and the
                    // Azure user id is always set.
                    user = new UserDBO{
                        FirstName = !string.IsNullOrWhiteSpace(azureUser.FirstName)? azureUser.FirstName : string.Empty,
                        LastName = !string.IsNullOrWhiteSpace(azureUser.LastName)? azureUser.LastName : string.Empty,
                        Email = !string.IsNullOrWhiteSpace(azureUser.Email)? azureUser.Email : string.Empty,
                        CountryCode = !string.IsNullOrWhiteSpace(azureUser.CountryCode) ? azureUser.CountryCode : string.Empty,
                        MobileNumber = !string.IsNullOrWhiteSpace(azureUser.MobileNumber) ? azureUser.MobileNumber: string.Empty,
                        AzureUserId = azureUser.AzureUserId
                    };
                    // The insert returns the new id, and every link row below depends on it.
                    user.Id = _repo.InsertAllTypeUser(user);

                    // insert data in user organisations
                    UserOrganisationDBO userOrg = new UserOrganisationDBO{
                        OrganisationId = orgId,
                        UserId = user.Id,
                        VerificationStatus = VerificationStatus.Verified,
                        IsPortalUser = false,
                        Role = DAL.Models.Role.FieldStaff
                    };
                    // A new user joins the organisation as verified field staff and is not marked
                    // as a portal user.
                    userOrg.Id = _repo.InsertUserOrganisation(userOrg);

                    // select all the divisions of the organisation
                    List<DivisionDBO> divisionsList = divisionsRepo.GetAllDivisionsData(orgId);
                    // One field-staff link is built per division of the organisation; an
                    // organisation with 3 divisions gives 3 rows written in one batch call.
                    List<UserDivisionDBO> userDivisionList = new List<UserDivisionDBO>();
                    foreach (DivisionDBO division in divisionsList){
                        userDivisionList.Add(new UserDivisionDBO{
                            DivisionId = division.Id,
                            UserId = user.Id,
                            Role = (int)DAL.Models.Role.FieldStaff 
                        });
                    }
                    // The batch insert is skipped when the organisation has no divisions.
                    if (userDivisionList.Any()){
                        divisionsRepo.CreateDivisionUsers(userDivisionList);
                    }

                    // Insert into incident sites for all incident sites in the org
                    var siteIds = _repo.GetIncidentLocationsByOrgId(orgId);
                    // One insert is made per incident location of the organisation, so the user is
                    // linked to every site it has at this moment.
                    foreach (var siteId in siteIds){
                        _repo.InsertIncidentSites(siteId, user.Id.Value);
                    }
                } else{
                    // check for user organisation. insert the data with role <field staff>
                    UserOrganisationDBO userOrg = _repo.GetUserOrganisationByRoleId(user.Id.Value, orgId, (int)DAL.Models.Role.FieldStaff);
                    // An existing user who has no field-staff membership in this organisation gets
                    // the same membership, division and site links as a new user. If the
                    // membership already exists, the links are left as they are.
                    if (userOrg == null){
                        userOrg = new UserOrganisationDBO{
                            OrganisationId = orgId,
                            UserId = user.Id,
                            VerificationStatus = VerificationStatus.Verified,
                            IsPortalUser = false,
                            Role = DAL.Models.Role.FieldStaff
                        };
                        userOrg.Id = _repo.InsertUserOrganisation(userOrg);

                        // Insert user divisions
                        // select all the divisions of the organisation
                        List<DivisionDBO> divisionsList = divisionsRepo.GetAllDivisionsData(orgId);
                        List<UserDivisionDBO> userDivisionList = new List<UserDivisionDBO>();
                        foreach (DivisionDBO division in divisionsList){
                            userDivisionList.Add(new UserDivisionDBO{
                                DivisionId = division.Id,
                                UserId = user.Id,
                                Role = (int)DAL.Models.Role.FieldStaff
                            });
                        }
                        if (userDivisionList.Any()){
                            divisionsRepo.CreateDivisionUsers(userDivisionList);
                        }

                        // Insert into incident sites for all incident sites in the org
                        var siteIds = _repo.GetIncidentLocationsByOrgId(orgId);
                        foreach (var siteId in siteIds){
                            _repo.InsertIncidentSites(siteId, user.Id.Value);
                        }
                    }

                    // update any required data in user dbo
                    user.FirstName = !string.IsNullOrWhiteSpace(azureUser.FirstName) ? azureUser.FirstName : user.FirstName;
                    // A non-blank incoming value replaces the stored one, and a blank value keeps
                    // it. Country code is not part of this update.
                    user.LastName = !string.IsNullOrWhiteSpace(azureUser.LastName) ? azureUser.LastName : user.LastName;
                    user.Email = !string.IsNullOrWhiteSpace(azureUser.Email) ? azureUser.Email : user.Email;
                    user.MobileNumber = !string.IsNullOrWhiteSpace(azureUser.MobileNumber) ? azureUser.MobileNumber : user.MobileNumber;
                    // The Azure id is always overwritten; it was checked as non-blank above.
                    user.AzureUserId = azureUser.AzureUserId;
                    _repo.UpdateAzureUserDetails(user);
                }
                // The salt comes from AppConfig and the lifetime from appSettings. A missing
                // TOKEN_VALIDITY setting converts to 0, because Convert.ToInt32 of a null string
                // returns 0.
                string jwtSalt = AppConfig.Get("JWT_SALT");
                int tokenValidity = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);

                // The user's organisation-to-role-ids map is put into the token as JSON. The new
                // Guid argument makes each call produce a different token even for the same user.
                Dictionary<int, List<int>> orgRoles = _repo.GetOrgRolesByUserId(user.Id.Value);
                string userAuthToken = JWTHelper.GenerateToken(user.Id.Value, tokenValidity, jwtSalt, JsonConvert.SerializeObject(orgRoles), Guid.NewGuid().ToString());
                // This list holds only the current organisation, and it scopes the field-staff
                // query below.
                List<int> orgs = new List<int>();
                orgs.Add(orgId);
                List<int> incidentTypes = new List<int>();
                var userAccess = new OrgUserAccess{
                    Sites = await _repo.GetIncidentSiteByUserIdOrgId(user.Id.Value, orgId)
                };

                // For each site, its divisions are attached as IncidentType and their ids are
                // collected into incidentTypes; a null DivisionId is collected as 0.
                foreach (IncidentSitesDBO incidentSites in userAccess.Sites){
                    incidentSites.IncidentType = divisionsRepo.GetDivisionsBySiteId(incidentSites.Id, orgId);
                    incidentTypes.AddRange(incidentSites.IncidentType.Select(x => x.DivisionId ?? 0));
                    foreach (UserAccessDivisionDBO divisonAccess in incidentSites.IncidentType){
                        // DivisionId.Value throws when the id is null. That exception ends in the
                        // catch block and rolls back the inserts made above.
                        divisonAccess.CheckLists = divisionsRepo.GetChecklistByDivisionId(divisonAccess.DivisionId.Value);
                        foreach (CheckListDBO checkList in divisonAccess.CheckLists){
                            // Collects Option1–Option4 and OptionsStr, in that order, into one
                            // Options list and nulls each source field, so every value appears
                            // only once in the response. For example, Option1 "Yes" and Option2
                            // "No" with the rest empty give Options ["Yes","No"]. OptionsStr is
                            // added as a single item and is not split.
                            List<string> options = new List<string>();
                            if (!string.IsNullOrEmpty(checkList.Option1)){
                                options.Add(checkList.Option1);
                                checkList.Option1 = null;
                            }
                            if (!string.IsNullOrEmpty(checkList.Option2)){
                                options.Add(checkList.Option2);
                                checkList.Option2 = null;
                            }
                            if (!string.IsNullOrEmpty(checkList.Option3)){
                                options.Add(checkList.Option3);
                                checkList.Option3 = null;
                            }
                            if (!string.IsNullOrEmpty(checkList.Option4)){
                                options.Add(checkList.Option4);
                                checkList.Option4 = null;
                            }
                            if ((!string.IsNullOrEmpty(checkList.OptionsStr))){
                                options.Add(checkList.OptionsStr);
                                checkList.OptionsStr = null;
                            }
                            // When no option is non-empty, Options keeps whatever value it was
                            // loaded with.
                            if (options.Count > 0){
                                checkList.Options = options;
                            }
                        }
                    }
                }

                // Site ids are turned into nullable ints to match the field-staff query's
                // parameter type.
                List<int?> siteIdList = userAccess.Sites.Select(x => x.Id).ToList().Select(i => new int?(i)).ToList();
                // Fetches field staff for this organisation, restricted to the collected division
                // ids and site ids.
                var fieldStaff = new DivisionsRepo(_conn).GetAllFieldStaff(orgs, incidentTypes, siteIdList);
                if (fieldStaff != null){
                    for (int i = 0; i < fieldStaff.Count; i++){
                        if (!string.IsNullOrWhiteSpace(fieldStaff[i].CenterText)){
                            // CenterText is parsed into a point only when it is present; otherwise
                            // Center is left unset.
                            fieldStaff[i].Center = Utils.ConvertTextToPoint(fieldStaff[i].CenterText);
                        }
                        // UserId.Value and OrganisationId.Value throw when null, which sends the
                        // whole call to the catch block and rolls back the transaction.
                        fieldStaff[i].ResponsibleDivisions = new DivisionsRepo(_conn).GetResponsibleDivisions(fieldStaff[i].UserId.Value, fieldStaff[i].OrganisationId.Value, 3);
                    }
                    UsersRepo userRepo = new UsersRepo(_conn);
                    foreach (UserDBO item in fieldStaff)
                    {
                        //Assign the site ids.
                        item.IncidentSites = await userRepo.GetIncidentSiteByUserIdOrgId(item.Id.Value, item.OrganisationId.Value);

                    }
                    userAccess.FieldStaff = fieldStaff;
                }
                // The commit comes after the whole payload is built, so a failure in any of the
                // reads above also rolls back the user, membership, division and site inserts.
                transaction.Commit();                
                response.Status = ResponseStatus.Success;                
                // The response carries the stored user, the new token and the assembled access
                // payload.
                response.Data = new{
                    UserData = user,
                    UserAuthToken = userAuthToken,
                    UserAccess = userAccess,                    
                };

            } catch (Exception ex){
                // If the failure happened before the transaction started, there is nothing to roll
                // back, and the null-conditional call skips it.
                transaction?.Rollback();
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "InsertAzureUser");
            }
            return response;
        }


        /// <summary>
        /// Deletes a user's app preference.
        /// </summary>
        /// <param name="userId">User's Id <see cref="int"/> </param>
        /// <param name="preferenceId">Preference Id <see cref="int"/> </param>
        /// <returns><see cref="BaseResponse"/></returns>
        public BaseResponse DeletePreference(int userId, int preferenceId){
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try{
                // A non-zero result from the lookup counts as found and sets Success; otherwise
                // the response becomes Error with a 404 message.
                if (_repo.GetAppPreferenceById(userId, preferenceId) != 0){
                    response.Status = ResponseStatus.Success; ;
                } else{
                    response.Message = "Preference not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                }

                // The delete runs after the lookup in both branches. A positive affected-row count
                // sets Success, while Message and HttpStatusCode keep whatever the lookup branch
                // set.
                if (_repo.DeleteAppPreferenceById(userId, preferenceId) > 0){
                    response.Status = ResponseStatus.Success;
                }
            } catch (Exception e){
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "DeletePreference");
            }

            return response;
        }

        /// <summary>
        /// Returns all the available app preferrences of a user.
        /// </summary>
        /// <param name="userId">User Id <see cref="int"/> </param>
        /// <returns><see cref="BaseResponse"/></returns>
        public BaseResponse GetAllAppUserPreferences(int userId){
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try{
                // A missing user is answered with 404. An existing user with no preferences still
                // gets Success with whatever list the repo returns.
                if (_repo.GetUserById(userId) == null){
                    response.Message = "No user found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                List<AppUserPreferenceDBO> preferences = _repo.GetAllPreferencesByUserId(userId);
                response.Status = ResponseStatus.Success;
                response.Data = new { AppUserPreferences = preferences };
            } catch (Exception ex){
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                // Errors here go straight to _exceptionLogger instead of LogError, so no method
                // name is attached to the log entry.
                _exceptionLogger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Gets A single preference by Id.
        /// </summary>
        /// <param name="userId">User's Id <see cref="int"/></param>
        /// <param name="preferenceId">Preference Id <see cref="int"/></param>
        /// <returns><see cref="BaseResponse"/></returns>
        public BaseResponse GetSinglePreferenceById(int userId, int preferenceId){
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try{
                // If no preference is found, the response is still Success, with AppUserPreference
                // set to null.
                AppUserPreferenceDBO preference = _repo.GetSinglePreferenceById(userId, preferenceId);
                if (preference != null && !string.IsNullOrWhiteSpace(preference.PreferencesStr)){
                    // The stored string is parsed without a target type, so Preferences becomes a
                    // Json.NET token tree (for example a JObject) that is sent back as-is.
                    preference.Preferences = JsonConvert.DeserializeObject(preference.PreferencesStr);
                }
                response.Status = ResponseStatus.Success;
                response.Data = new { AppUserPreference = preference };
            } catch (Exception ex){
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                _exceptionLogger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Create preferences.
        /// </summary>
        /// <param name="appUserPreferences"></param>
        /// <param name="userId">User's Id <see cref="int"/></param>
        /// <returns></returns>
        public BaseResponse CreateAppUserPreferences(AppUserPreferenceDBO appUserPreferences, int userId){
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try {
                // OrganisationId is the only field checked; a missing value is answered with 400.
                if (!appUserPreferences.OrganisationId.HasValue){
                    response.Message = "Organisation Id is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Owner and creator are always taken from the userId parameter, which overrides
                // any UserId sent in the body.
                appUserPreferences.UserId = userId;
                appUserPreferences.CreatedBy = userId;
                // Null members are left out of the stored JSON; preferences of {"a":1,"b":null}
                // are stored as {"a":1}. A null Preferences object is stored as the text null.
                appUserPreferences.PreferencesStr = JsonConvert.SerializeObject(appUserPreferences.Preferences, 
                    new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
                // The repo returns the new row id, which is written back onto the object returned
                // to the caller.
                appUserPreferences.Id = _repo.InsertAppUserPreferences(appUserPreferences);
                response.Data = new { AppUserPreferences = appUserPreferences };
                response.Status = ResponseStatus.Success;
            } catch (Exception ex) {
                response.Message = "An unexpected error occurred."; 
                response.Status = ResponseStatus.Error;
                _logger.Error(ex);
            }
            return response;

        }

        /// <summary>
        /// Builds the organisation's user list for a picker. It narrows the list by module
        /// full-access roles and by requested roles, removes the system user and entries with no
        /// display name, and can mark recent daily-course participants without removing them.
        /// </summary>
        public BaseResponse GetUsersDropDownByOrganisationId(int organisationId, UserDropDownModuleFilter usersDropDownFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {

               // A null filter is treated as an empty filter, so every later step can read its
               // properties without null checks.
               if(usersDropDownFilter == null)
                {
                    usersDropDownFilter = new UserDropDownModuleFilter();
                }
                if (usersDropDownFilter.CategoryIds != null)
                {
                    // Category ids are cleaned before use: [3,0,3,-1,5] becomes [3,5].
                    usersDropDownFilter.CategoryIds = usersDropDownFilter.CategoryIds.Where(id => id > 0).Distinct().ToList();
                }

                List<int> filteredRoleIds = null;
                // With a module name, filteredRoleIds becomes the roles that have full access to
                // that module in this organisation.
                if (!String.IsNullOrWhiteSpace(usersDropDownFilter.ModuleName))
                {
                    List<string> moduleNamesIncludingKeyAndValues = GetModuleNamesIncludingKeyAndValues(usersDropDownFilter.ModuleName);
                    filteredRoleIds = _repo.GetRolesWithFullAccess(moduleNamesIncludingKeyAndValues, organisationId);
                }
                
                // When both role sources are present they are intersected: requested [2,4,7] with
                // full-access [4,7,9] gives [4,7]. An empty intersection returns Success with an
                // empty list without querying users. If the module gave no roles, the requested
                // roles are used as they are.
                if (usersDropDownFilter.RoleId != null && usersDropDownFilter.RoleId.Any())
                {
                    if (filteredRoleIds != null && filteredRoleIds.Any())
                    {
                        filteredRoleIds = usersDropDownFilter.RoleId.Intersect(filteredRoleIds).ToList();
                        if (!filteredRoleIds.Any())
                        {
                            // If intersection is empty (roles with full access are not in current filter), return an empty list
                            response.Status = ResponseStatus.Success;
                            response.Data = new List<UsersDropDownDBO>();
                            return response;
                        }
                    }
                    else
                    {
                        filteredRoleIds = usersDropDownFilter.RoleId.ToList();
                    }
                }
                //Get users.
                List<UsersDropDownDBO> users = _repo.GetUsersDropDownByOrganisationId(organisationId, usersDropDownFilter, filteredRoleIds);
                // The system account is found by its fixed uid and removed from the results,
                // together with entries whose DisplayName is empty.
                int systemUserId = _repo.GetUserIdByUserUid("SYSTEM_USER_001");
                users = users.Where(x => !string.IsNullOrEmpty(x.DisplayName) && x.Id != systemUserId).ToList();

                // This branch only sets a flag on matching users; it never removes anyone from the
                // list.
                if (usersDropDownFilter.ExcludeDailyCourseParticipants)
                {
                    var organisationRepo = new OrganisationRepo(_conn);
                    // The asynchronous preferences call is blocked on synchronously, because this
                    // method is not async.
                    var orgPrefs = organisationRepo.GetOrganisationPreferences(organisationId).GetAwaiter().GetResult();

                    // PageFlags is a JSON list of objects. The entry used is the first one whose
                    // mimetoModuleId equals the id of the module named "Training register".
                    var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPrefs.PageFlags);
                    var taltetorRepo = new TaltetorRepo(_connectionString);
                    int trainingModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Training register");
                    var trainingFlag = pageFlags.FirstOrDefault(p =>
                                p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == trainingModuleId);
                    var dailyCourseIds = new List<int>();
                    var key = "DailyCourseIds";
                    if (trainingFlag != null && trainingFlag.ContainsKey(key))
                    {
                        // The stored value is read as a Json.NET token, so it is turned back into
                        // JSON text with ToString and then parsed as a list of ints.
                        dailyCourseIds = JsonConvert.DeserializeObject<List<int>>(trainingFlag[key].ToString());
                    }

                    // The validity defaults to 1 year when the flag does not set it; a value of 0
                    // or less skips the marking step entirely.
                    int validityInYears = 1;
                    var validityKey = "DailyCourseValidityYears";
                    if (trainingFlag != null && trainingFlag.ContainsKey(validityKey))
                    {
                        validityInYears = Convert.ToInt32(trainingFlag[validityKey]);
                    }

                    if (dailyCourseIds != null && dailyCourseIds.Any() && validityInYears > 0)
                    {
                        // The cut-off is worked out in the organisation's own time zone. Current
                        // local time minus N years is converted back to UTC, so with a validity of
                        // 2 the cut-off is the same local clock time two years earlier.
                        TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(organisationRepo.GetTimeZoneByOrgId(organisationId));
                        DateTime nowInOrg = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                        DateTime notBeforeUtc = TimeZoneInfo.ConvertTimeToUtc(nowInOrg.AddYears(-validityInYears), timeZone);

                        var coursesRepo = new CoursesRepo(_conn);
                        // Fetches the users who took any of the daily courses in this organisation
                        // since the cut-off.
                        var participantUserIds = coursesRepo.GetParticipantUserIdsByCourseIds(dailyCourseIds, organisationId, notBeforeUtc);

                        if (participantUserIds != null && participantUserIds.Any())
                        {
                            // A hash set gives constant-time membership checks while the user list
                            // is scanned.
                            var excludedSet = new HashSet<int>(participantUserIds);
                            foreach (var u in users)
                            {
                                if (excludedSet.Contains(u.Id))
                                    u.IsExcludedDailyCourseParticipant = true;
                            }
                        }
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = users;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                _logger.Error(ex);
            }
            return response;
        }
        /// <summary>
        /// Reads every file in the current HTTP request. Files sent under the form key "UserPhotos"
        /// are saved as photos, files under "UserAssociatedDocuments" are saved as documents, and
        /// files under any other key are ignored.
        /// </summary>
        public BaseResponse InsertUsersAssociatedDocumentsAndPhotos(int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            Attachment attachment = null;
            UserPhotos userPhoto = null;
            List<string> fileUrls = new List<string>();
            try
            {

                List<Attachment> userPhotos = new List<Attachment>();
                List<Attachment> userAssociatedDocument = new List<Attachment>();
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    // A single file that cannot be converted rejects the whole request with 400
                    // before anything is saved; Status stays Fail.
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }

                    // AllKeys[i] gives the form key of Files[i], so the index pairs each file with
                    // the key it was sent under.
                    if (HttpContext.Current.Request.Files.AllKeys[i] == "UserPhotos"){
                        userPhotos.Add(attachment);
                    } else if (HttpContext.Current.Request.Files.AllKeys[i] == "UserAssociatedDocuments"){
                        userAssociatedDocument.Add(attachment);
                    }
                }
                if (userPhotos.Count > 0)
                {
                    //Insert users photos here
                    userPhoto = new UserPhotos
                    {
                        UserId = userId
                    };

                    for (int i = 0; i < userPhotos.Count; i++)
                    {
                        // Only attachments of Image type are saved as photos; other types sent
                        // under the photo key are skipped without an error.
                        if (userPhotos[i].AttachmentType == AttachmentType.Image)
                        {
                            // Photos are saved under the configured users folder for the current
                            // user's organisation.
                            userPhotos[i].RelativePath = AttachmentsHelper.SaveAttachment(userPhotos[i], ConfigurationManager.AppSettings["USERS_ATTACHMENTS_FOLDER"], _currentUserDetails.OrgId);
                            if (string.IsNullOrWhiteSpace(userPhotos[i].RelativePath))
                            {
                                response.Message = "Attachment Path Cannot be null.";
                                return response;
                            }

                            // The public URL is the media server URL, a slash, and the relative
                            // path with backslashes turned into forward slashes: "users\12\a.jpg"
                            // becomes ".../users/12/a.jpg". The same userPhoto object is reused,
                            // with MediaUrl replaced before each insert.
                            userPhoto.MediaUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + "/" + userPhotos[i].RelativePath.Replace("\\", "/");
                            // fileUrls collects relative paths, not the media URLs built above.
                            fileUrls.Add(userPhotos[i].RelativePath);

                            _repo.InsertIntoUserPhotos(userPhoto); 
                        }
                    }
                }


                var userDocuments = new List<IncidentHistoryAttachmentDBO>();

                if (userAssociatedDocument.Count > 0)
                {
                    string chatResposurce = ConfigurationManager.AppSettings["USERS_ATTACHMENTS_FOLDER"];
                    for (int i = 0; i < userAssociatedDocument.Count; i++)
                    {
                        // Documents are saved to the same configured folder, but no organisation
                        // id is passed as it is for photos.
                        userAssociatedDocument[i].RelativePath = AttachmentsHelper.SaveAttachment(userAssociatedDocument[i], chatResposurce);
                        if (string.IsNullOrWhiteSpace(userAssociatedDocument[i].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }
                        // Each document is recorded as an attachment row with entity type
                        // UserAssociatedDocuments and the target userId as its entity id, stamped
                        // with the current user as creator.
                        userDocuments.Add(new IncidentHistoryAttachmentDBO
                        {
                            AttachmentTypeName = userAssociatedDocument[i].AttachmentType.ToString(),
                            Path = userAssociatedDocument[i].RelativePath,
                            EntityType = EntityType.UserAssociatedDocuments,
                            EntityId = Convert.ToInt32(userId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = userAssociatedDocument[i].FileName
                        });

                        fileUrls.Add(userAssociatedDocument[i].RelativePath);
                    }
                    
                }
                IncidentsRepo incidentsRepo = new IncidentsRepo(_connectionString);
                // This insert runs even when the list is empty, for example when only photos were
                // uploaded.
                incidentsRepo.InsertIncidentHistoryAttachments(userDocuments);
                response.Status = ResponseStatus.Success;
                // The response returns the relative paths of every photo and document saved in
                // this call.
                response.Data = new { result = fileUrls };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "InsertUsersAssociatedDocumentsAndPhotos");
            }
            return response;
        }
    }
}
