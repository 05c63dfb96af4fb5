/*
 * Wraps user, consent and grid-preference repository calls in a BaseResponse that starts as Fail
 * and ends as Success or Error. Exceptions are logged and turned into a message rather than passed
 * on. Several methods first load the organisation through a new OrganisationRepo on the shared
 * connection and return NotFound early if it is absent. The consent methods find a record by
 * token, move a Pending record to Approved or Rejected, and return a redirect URL built from app
 * settings. The grid-preference methods merge a user's saved grid settings with the organisation
 * defaults, and insert or update a user header row and its lookup rows.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySqlX.XDevAPI.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// To get Dashboard for inital load 
        /// </summary>
        /// <returns></returns>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetAllDashboards(int orgId, int userId)
        {
            // Starting as Fail means any path that never sets Success reports failure, and every
            // exit returns this same object.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only the signed-in user may read their own dashboards. A mismatched userId
                // returns Error before the repository is called.
                if (userId != _currentUserDetails.CurentUserId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid action.";
                    return response;
                }

                // The list is passed through unchanged, so an empty list still gives Success.
                List<UserDashboardDBO> Dashboards = await _repo.GetAllDashboards(orgId, userId);
                response.Status = ResponseStatus.Success;
                response.Data = Dashboards;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                // The exception detail goes only to the log. The caller sees the generic message.
                this.LogError(ex, null, nameof(GetAllDashboards));
            }
            return response;
        }

        /// <summary>
        /// User module for dropdownlist
        /// </summary>
        public async Task<BaseResponse> GetUsersByUserType(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // What comes back is the organisation's visitors, wrapped under a VisitorsData
                // property. Nothing is filtered by user type here.
                var pwvehicle =  await _repo.GetVisitorsByOrganisation(orgId);
                response.Status = ResponseStatus.Success;
                response.Data = new { VisitorsData = pwvehicle };

            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUsersByUserType));
                response.Status = ResponseStatus.Error;
                // Unlike most methods in this class, this one copies the exception's own message
                // into the response.
                response.Message = ex.Message;
            }

            return response;
        }

        public async Task<BaseResponse> GetAssignedToModulePreferencesAsync(int orgId, int mimetoModuleId, ModuleAssignedToPreferenceSortFilter sortFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {

                // A new OrganisationRepo is built on the same _conn for each call, only to confirm
                // that the organisation exists.
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organizationDBO = await organisationRepo.GetOrgById(orgId);

                // A missing organisation sets HttpStatusCode to NotFound but leaves Status as
                // Fail, not Error. Callers can therefore tell it apart from an exception.
                if (organizationDBO == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }
                // A null or empty result leaves Status as Fail with an explanatory message, rather
                // than returning Success with no data.
                var result = _repo.GetAssignedToModulePreferences(orgId, mimetoModuleId, sortFilter);

                if (result != null && result.Any())
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = result;
                }
                else
                {
                    response.Message = "No assigned roles found for the given module.";
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, nameof(GetAssignedToModulePreferencesAsync));
            }

            return response;
        }


        /// <summary>
        /// Handles the acceptance of a user consent request 
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<BaseResponse> AcceptUserConsent(string token)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null or empty token and an unknown token give the same message, so the caller
                // cannot tell which check failed.
                if (string.IsNullOrEmpty(token))
                {
                    response.Message = "Invalid or expired token";
                    return response;
                }

                var record = await _repo.GetUserConsentRecordByToken(token);

                if (record == null)
                {
                    response.Message = "Invalid or expired token";
                    return response;
                }

                // Only a Pending record changes. An already approved or rejected record skips the
                // updates but still returns Success and the redirect URL, so reopening the link is
                // harmless.
                if (record != null && record.ConsentStatus == UserConsentStatus.Pending)
                {
                    _repo.UpdateUserRegistrationConsentRecord(
                       record.UserId, record.OrgId, UserConsentStatus.Approved);

                    // Approval also marks the user's organisation membership as active. The
                    // rejection path does not do this.
                    _repo.MarkUserOrganisationAsActive(record.UserId, record.OrgId);

                    _logger.Info("[CONSENT] User consent approved. UserId: {UserId}, OrgId: {OrgId}",
                        record.UserId, record.OrgId);
                }

                // The redirect always carries Approved, whatever status the record had before this
                // call.
                string redirectUrl = GetConsentRedirectUrl(record.OrgName, UserConsentStatus.Approved);

                response.Status = ResponseStatus.Success;
                response.Data = redirectUrl;
                response.Message = "User consent accepted successfully.";

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, nameof(AcceptUserConsent));
            }

            return response;
        }

        /// <summary>
        /// Handles the rejection of a user consent request 
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<BaseResponse> RejectUserConsent(string token)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    response.Message = "Invalid or expired token";
                    return response;
                }

                var record = await _repo.GetUserConsentRecordByToken(token);

                if (record == null)
                {
                    response.Message = "Invalid or expired token";
                    return response;
                }

                if (record != null && record.ConsentStatus == UserConsentStatus.Pending)
                {
                    // Rejection updates only the consent record. The user's organisation
                    // membership is left unchanged.
                    _repo.UpdateUserRegistrationConsentRecord(
                        record.UserId, record.OrgId, UserConsentStatus.Rejected);

                    _logger.Info("[CONSENT] User consent rejected. UserId: {UserId}, OrgId: {OrgId}",
                        record.UserId, record.OrgId);
                }

                string redirectUrl = GetConsentRedirectUrl(record.OrgName, UserConsentStatus.Rejected);


                response.Status = ResponseStatus.Success;
                response.Data = redirectUrl;
                response.Message = "User consent rejected successfully.";

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, nameof(RejectUserConsent));
            }

            return response;
        }

        /// <summary>
        /// Joins the base link and the page path from app settings with a slash. It then adds the
        /// escaped organisation name and the enum name of the status. For example, orgName "A &amp;
        /// B" with Approved gives ?OrganisationName=A%20%26%20B&amp;Status=Approved. A null orgName
        /// makes Uri.EscapeDataString throw, which the calling methods catch and report as Error.
        /// </summary>
        private string GetConsentRedirectUrl(string orgName, UserConsentStatus status)
        {
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"];
            string telmevoConsentPageLink = System.Configuration.ConfigurationManager.AppSettings["TELMEVO_CONSENT_PAGE_LINK"];

            return $"{baseUrl}/{telmevoConsentPageLink}?OrganisationName={Uri.EscapeDataString(orgName)}&Status={status.ToString()}";
        }

        /// <summary>
        /// Generate the default Ptw Preference JSON for assign Ptw roles in preference 
        /// </summary>
        /// <returns></returns>
        private string GenerateDefaultPtwPreferencesJson()
        {
            // Serialises the constant default structure with Newtonsoft, so the JSON shape follows
            // that constant's properties.
            var data = OrgUidPageFlagConstants.PtwPreferenceConstants.OnOrganisationRegisterDefaultPtwPreferences;

            return JsonConvert.SerializeObject(data);
        }

        public async Task<BaseResponse> GetUserPreferencesByUserIdAndOrgId(int orgId, UserGridPreferenceFilterParams userGridPreferenceFilterParams)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organizationDBO = await organisationRepo.GetOrgById(orgId);

                if (organizationDBO == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }

                // A null filter is replaced with an empty one, so the property reads below cannot
                // throw and the repository receives unfiltered parameters.
                userGridPreferenceFilterParams = userGridPreferenceFilterParams ?? new UserGridPreferenceFilterParams();
                // The user id comes from the current user details, not from a parameter. Only
                // orgId and the filter are supplied by the caller.
                List<UserGridPreferencesDTO> results = _repo.GetUserPreferencesByOrgIdAndUserId(orgId, _currentUserDetails.CurentUserId, userGridPreferenceFilterParams);

                // When the user has no saved rows, the organisation defaults are returned as they
                // are and no merge runs.
                if (!results.Any())
                {
                    results = _repo.GetOrgDefaultPreferenceByOrgId(orgId, userGridPreferenceFilterParams);
                }
                else
                {
                    // Fetch org default preferences
                    List<OrgGridPreferencesDTO> orgPreferences = _repo.GetOrgDefaultPreferenceByOrgPrefByOrgId(orgId, userGridPreferenceFilterParams);

                    // Merge missing values into user preferences
                    if (orgPreferences.Any())
                    {
                        // 1) Merge user preferences first
                        foreach (var userPref in results)
                        {
                            // Only blank user JSON is filled in, and only when the row is linked
                            // to an organisation lookup. The match is on module id plus a
                            // case-insensitive preference name, and the first match wins.
                            if (string.IsNullOrWhiteSpace(userPref.PreferencesJson))
                            {
                                if (userPref.OrganisationFilterPreferencesLookupId.HasValue)
                                {
                                    var orgPref = orgPreferences.FirstOrDefault(o =>
                                        o.MimetoModuleId == userPref.MimetoModuleId &&
                                        string.Equals(o.PreferenceName, userPref.PreferenceName, StringComparison.OrdinalIgnoreCase)
                                    );

                                    if (orgPref != null)
                                    {
                                        userPref.PreferencesJson = orgPref.PreferencesJson;
                                    }
                                }
                            }
                        }

                        // 2) Add org-only preferences that are NOT in user list
                        foreach (var orgPref in orgPreferences)
                        {
                            // Organisation preferences the user lacks are appended. For example,
                            // the user has module 5 "Default" and the org has module 5 "default"
                            // and module 7 "Main", so only module 7 is added. The loop runs over
                            // orgPreferences, so adding to results is allowed.
                            bool existsInUser = results.Any(u =>
                                u.MimetoModuleId == orgPref.MimetoModuleId &&
                                string.Equals(u.PreferenceName, orgPref.PreferenceName, StringComparison.OrdinalIgnoreCase)
                            );

                            // The organisation lookup id is carried into
                            // OrganisationFilterPreferencesLookupId. UpdateUserPreference can then
                            // reuse that link instead of resolving or creating an org lookup on
                            // save.
                            if (!existsInUser)
                            {
                                // 🔥 Copy missing preference into user bucket
                                results.Add(new UserGridPreferencesDTO
                                {
                                    MimetoModuleId = orgPref.MimetoModuleId,
                                    PreferenceName = orgPref.PreferenceName,
                                    PreferencesJson = orgPref.PreferencesJson,
                                    OrganisationFilterPreferencesLookupId = orgPref.OrgGridPreferenceLookupId,
                                    PreferenceUId = orgPref.PreferenceUId,

                                    CreatedBy = orgPref.CreatedBy,
                                    ModifiedBy = orgPref.ModifiedBy,
                                    CreatedOn = orgPref.CreatedOn,
                                    ModifiedOn = orgPref.ModifiedOn,
                                    Status = orgPref.Status,
                                });
                            }
                        }
                    }
                }

                // When both a module id and a non-null preference name are given, a single object
                // is returned (the first row, or null). Otherwise the whole list is returned. An
                // empty name still counts as given.
                response.Data = userGridPreferenceFilterParams.MimetoModuleId.HasValue && userGridPreferenceFilterParams.PreferenceName != null
                    ? (object)new { PreferenceData = results.FirstOrDefault() }
                    : new { PreferenceData = results };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, nameof(GetUserPreferencesByUserIdAndOrgId));
            }

            return response;
        }


        public async Task<BaseResponse> UpdateUserPreference(int orgId, int userId, UserGridPreferencesDTO preference)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organizationDBO = await organisationRepo.GetOrgById(orgId);
                if (organizationDBO == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }
                // A null or 0 lookup id means the preference is not yet tied to an organisation
                // lookup. It is resolved by org, module and name. When the repository returns 0,
                // CreateOrgGridPreference supplies a new id.
                if (preference.OrganisationFilterPreferencesLookupId == null || preference.OrganisationFilterPreferencesLookupId == 0)
                {
                    var existingLookupId = _repo.GetOrgPreferenceLookupIdByOrgIdMimetoModuleIdAndPreferenceName(
                        orgId,
                        preference.MimetoModuleId,
                        preference.PreferenceName
                    );

                    if (existingLookupId == 0)
                    {
                        existingLookupId = CreateOrgGridPreference(orgId, preference);
                    }

                    // Writing the id back is required, because CreateLookupObject reads .Value,
                    // which throws on null. After this branch the id always has a value.
                    preference.OrganisationFilterPreferencesLookupId = existingLookupId;
                }

                // The user's header row for this org. Its Id is the parent of every lookup row
                // written below.
                var existingUserPreference = _repo.GetExistingUserPreferenceByUserIdAndOrgId(orgId, userId);


                // One timestamp and one user id are shared by every Created and Modified field
                // written in this call.
                var _currentUserId = _currentUserDetails.CurentUserId;
                var timestamp = DateTime.UtcNow;

                if (existingUserPreference != null)
                {
                    // Update existing preference
                    // 🔹 Check if a lookup exists for this preference in this preference ID
                    var existingLookup = _repo.GetUserGridPreferenceLookupDetailsByUserIdOrgIdAndModuleId(existingUserPreference.Id, preference.MimetoModuleId, preference.UserGridPreferenceLookupId);

                    // Starts as an empty object so that the response always has data. On the
                    // update path it stays unused.
                    var lookupData = new UserGridPreferenceLookupDBO();
                    if (existingLookup != null)
                    {
                        // ✅ Update existing lookup
                        existingLookup.PreferencesJson = preference.PreferencesJson;
                        // Only the JSON, the name and the modification stamp change. The module
                        // and the organisation lookup link of the existing row are kept.
                        existingLookup.PreferenceName = preference.PreferenceName;
                        existingLookup.ModifiedBy = _currentUserId;
                        existingLookup.ModifiedOn = timestamp;

                        _repo.UpdateExistingUserPreference(existingLookup);
                    }
                    else
                    {
                        // ❌ No lookup found → Create a new one
                        lookupData = CreateLookupObject(existingUserPreference.Id, preference, _currentUserId, timestamp);
                        // The id generated by the repository is copied back so the response
                        // returns the stored row's id.
                        lookupData.Id = _repo.InsertUserGridPreferenceLookup(lookupData);
                    }

                    // Returns either the updated existing row or the newly inserted one.
                    response.Data = new { UserGridPrefLookupData = existingLookup ?? lookupData };

                }
                else
                {
                    // Create new user preference
                    var newUserPref = new UserGridPreferenceDBO
                    {
                        UserId = userId,
                        OrganisationId = orgId,
                        PreferenceUId = RandomGenerationHelper.GenerateRandomUID(),
                        CreatedBy = _currentUserId,
                        CreatedOn = timestamp,
                        ModifiedBy = _currentUserId,
                        ModifiedOn = timestamp,
                        Status = RecordStatus.Active
                    };

                    // The header is inserted first, because its generated id is needed as
                    // UserFilterPreferenceId on the lookup.
                    newUserPref.Id = _repo.InsertUserGridPreference(newUserPref);
                    // ✅ Create a new lookup entry (since a new user preference was inserted)
                    var lookupData = CreateLookupObject(newUserPref.Id, preference, _currentUserId, timestamp);
                    lookupData.Id = _repo.InsertUserGridPreferenceLookup(lookupData);
                    response.Data = new { UserGridPrefLookupData = lookupData };
                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                this.LogError(ex, null, nameof(UpdateUserPreference));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";

            }
            return response;
        }

        /// <summary>
        /// Builds a new Active lookup row from the DTO. OrganisationFilterPreferencesLookupId.Value
        /// throws if the id is null, so callers must set it first, as UpdateUserPreference does.
        /// </summary>
        private UserGridPreferenceLookupDBO CreateLookupObject(int preferenceId, UserGridPreferencesDTO dto, int userId, DateTime timestamp)
        {
            return new UserGridPreferenceLookupDBO
            {
                UserFilterPreferenceId = preferenceId,
                PreferencesJson = dto.PreferencesJson,
                PreferenceName = dto.PreferenceName,
                MimetoModuleId = dto.MimetoModuleId,
                OrganisationFilterPreferencesLookupId = dto.OrganisationFilterPreferencesLookupId.Value,
                CreatedBy = userId,
                CreatedOn = timestamp,
                ModifiedBy = userId,
                ModifiedOn = timestamp,
                Status = RecordStatus.Active
            };
        }

        /// <summary>
        /// Seeds a new organisation's grid defaults by copying each module's default JSON from the
        /// template organisation named in DEFAULT_PREFERENCE_ORG_ID. Convert.ToInt32 turns a
        /// missing setting into 0 and throws FormatException on non-numeric text. There is no
        /// try/catch here, so failures reach the caller.
        /// </summary>
        private void InsertDefaultGridOrganisation(int orgId, int userId)
        {
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);

            var defaultOrgId = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DEFAULT_PREFERENCE_ORG_ID"]);
            var moduleDefaultPreferenceFromDefaultOrgId = organisationRepo.GetAllModuleDefaultPreferenceFromDefaultOrgId(defaultOrgId);
            var moduleIds = moduleDefaultPreferenceFromDefaultOrgId.Keys.ToList();
            // Used as a dictionary keyed by module id below. A module with no name entry makes the
            // indexer throw KeyNotFoundException.
            var moduleNames = organisationRepo.GetModuleNamesByModuleIds(moduleIds);

            var orgGridPreference = new OrgGridPreferenceDBO
            {
                OrganisationId = orgId,
                OrgGridPreferenceUId = RandomGenerationHelper.GenerateRandomUID(),
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = userId,
                ModifiedBy = userId,
                Status = RecordStatus.Active
            };

            // The header must be inserted before the loop, because every lookup row takes its
            // generated OrgGridPreferenceId.
            orgGridPreference.OrgGridPreferenceId = organisationRepo.InsertOrgGridPreference(orgGridPreference);

            var preferenceLookups = new List<OrgGridPreferenceLookupDBO>();

            // One lookup per template module. For example, a template with modules 3 and 8 gives
            // two lookup rows under the new header.
            foreach (var moduleId in moduleDefaultPreferenceFromDefaultOrgId.Keys)
            {
                preferenceLookups.Add(new OrgGridPreferenceLookupDBO
                {
                    OrganisationFilterPreferencesId = orgGridPreference.OrgGridPreferenceId,
                    MimetoModuleId = moduleId,
                    PreferenceName = moduleNames[moduleId],
                    PreferencesJson = moduleDefaultPreferenceFromDefaultOrgId[moduleId],
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = 1,
                    ModifiedBy = 1,
                    Status = RecordStatus.Active
                });
            }
            // All lookups are written in a single bulk call after the loop.
            organisationRepo.InsertOrgGridPreferenceLookupBulk(preferenceLookups);
        }

        /// <summary>
        /// Stops at the first failed check, fills the caller's response and returns false. Status
        /// is left untouched, so the caller must act on the boolean.
        /// </summary>
        public bool ValidateAndProcessVisitor(AddAllUserTypeRequest regRequest, BaseResponse response)
        {
            if (regRequest.VisitorDetails == null)
            {
                response.ErrorCode = ErrorCode.VisitorDetailsRequired;
                response.Message = "Visitor details are required when user type is Visitor.";
                response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return false;
            }

            // The person being visited must be an existing user, looked up by PersonToVisitUserId.
            var personToVisit = _repo.GetUserById(regRequest.VisitorDetails.PersonToVisitUserId);
            if (personToVisit == null)
            {
                response.ErrorCode = ErrorCode.InvalidPersonToVisitUserId;
                response.Message = "Invalid person to visit user id.";
                response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                return false;
            }

            DateTime? entryTime = regRequest.VisitorDetails.VisitorEntryTime;
            DateTime? expectedExitTime = regRequest.VisitorDetails.VisitorExpectedExitTime;

            // Checked only when both times are present. An exit time equal to the entry time is
            // also rejected, for example 10:00 to 10:00.
            if (entryTime.HasValue && expectedExitTime.HasValue && expectedExitTime.Value <= entryTime.Value)
            {
                response.ErrorCode = ErrorCode.InvalidVisitorExitTime;
                response.Message = "Expected exit time must be after entry time.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds users who share the email, mobile or UID and reports the first conflict in the out
        /// response. No matches returns null with a Success response. Otherwise it returns the
        /// first match even when a conflict was found, so callers must check response.Status.
        /// </summary>
        private UserDBO ValidateDuplicateRecordForEmailMobileNumberAndUid(AddAllUserTypeRequest regRequest, int countryId, out BaseResponse response)
        {
            UserDBO existingUser = null;
            response = new BaseResponse(ResponseStatus.Success);

            List<UserDBO> matchingUsers = _repo.GetAllExistingUsersForEmailMobileNumberAndUid(regRequest.Email, regRequest.MobileNumber, regRequest.UserUid, countryId);

            if (!matchingUsers.Any())
            {
                return null;
            }

            foreach (var user in matchingUsers)
            {
                // existingUser is always the first row the repository returned, whichever field
                // that row matched.
                if (existingUser == null)
                {
                    existingUser = user;
                }

                if (!string.IsNullOrWhiteSpace(regRequest.Email) && !string.IsNullOrWhiteSpace(user.Email)
                    && user.Email.Equals(regRequest.Email, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(user.MobileNumber) && !string.IsNullOrWhiteSpace(regRequest.MobileNumber)
                    && !user.MobileNumber.Equals(regRequest.MobileNumber, StringComparison.OrdinalIgnoreCase))
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.EmailRegisteredWithDifferentMobileNumber;
                    response.Message = "The email is already registered with a different mobile number.";
                    // break ends the scan at the first conflict, so later rows are not checked.
                    break;
                }

                // The mirror rule: a matching mobile number with two present but different emails.
                if (!string.IsNullOrWhiteSpace(regRequest.MobileNumber) && !string.IsNullOrWhiteSpace(user.MobileNumber)
                    && user.MobileNumber.Equals(regRequest.MobileNumber, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(user.Email) && !string.IsNullOrWhiteSpace(regRequest.Email)
                    && !user.Email.Equals(regRequest.Email, StringComparison.OrdinalIgnoreCase))
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.MobileNumberRegisteredWithDifferentEmail;
                    response.Message = "The mobile number is already registered with a different email.";
                    break;
                }

                // A UID match conflicts when the request supplies an email or mobile that differs
                // from the stored one. A blank request field is skipped, while a null stored value
                // counts as different.
                if (!string.IsNullOrWhiteSpace(regRequest.UserUid) && !string.IsNullOrWhiteSpace(user.UserUid)
                    && user.UserUid.Equals(regRequest.UserUid, StringComparison.OrdinalIgnoreCase))
                {
                    if ((!string.IsNullOrWhiteSpace(regRequest.Email) && !string.Equals(user.Email, regRequest.Email, StringComparison.OrdinalIgnoreCase))
                        || (!string.IsNullOrWhiteSpace(regRequest.MobileNumber) && !string.Equals(user.MobileNumber, regRequest.MobileNumber, StringComparison.OrdinalIgnoreCase)))
                    {
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.UserUidRegisteredWithDifferentDetails;
                        response.Message = "The user UID is already registered with different email/mobile details.";
                        break;
                    }
                }
            }

            return existingUser;
        }

        public async Task<BaseResponse> GetUserHistoryAsync(int orgId, int entityId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organizationDBO = await organisationRepo.GetOrgById(orgId);

                // Unlike the other organisation checks in this class, this one sets Status to
                // Error as well as NotFound.
                if (organizationDBO == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }

                // entityId is treated as a user id, and an unknown user returns NotFound before
                // any history is read.
                var existingRecord = _repo.GetUserById(entityId);
                if (existingRecord == null)
                {
                    response.Message = "No User found for given userId";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                var viewDetails = _repo.GetUserHistoryByEntityId(entityId);
                response.Status = ResponseStatus.Success;
                // The requested entityId is returned alongside the history list.
                response.Data = new { EntityId = entityId, HistoryList = viewDetails };

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // The raw exception message is returned to the caller here.
                response.Message = ex.Message;
                LogError(ex, null, nameof(GetUserHistoryAsync));
            }
            return response;
        }
    }
}
