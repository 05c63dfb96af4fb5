/*
 * Supports the user business layer with organisation preferences, audit history, module-type
 * mappings and related user records. Several members read the organisation's PageFlags JSON, find
 * the entry whose mimetoModuleId equals the id of the "Users" module, and read a boolean flag from
 * it to turn a rule on or off: multiple reporting managers, duplicate-name checks, or
 * training-batch syncing. Module-type mappings are built in memory by AddModuleMappings and then
 * inserted or updated inside the caller's MySQL transaction. Most members take the organisation
 * and acting user from _currentUserDetails, which must be set before they run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using NLog;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Records a change through AuditLogHelper in the name of the current user, whose name is
        /// looked up by id. It then turns the audit result into a readable comment and stores a
        /// user history row only when that comment is not blank, so a blank comment writes nothing.
        /// </summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType,
    AuditLogChangeType changeType, object oldValue, object newValue)
        {
            int currentUserId = _currentUserDetails.CurentUserId;
            string userName = new UsersRepo(_connectionString).GetUserNameById(currentUserId);

            var userInfo = new AuditLogUser(currentUserId, userName);

            var auditResult = await new AuditLogHelper().LogAuditAsync(
                entityId, entityType, changeType, oldValue, newValue, userInfo
            );

            var finalAuditResult = auditResult;
            string comment = new AuditLogHelper().GenerateAuditComment(finalAuditResult);

            if (!string.IsNullOrWhiteSpace(comment))
            {
                // Creator and modifier are the same user at the same UTC moment because this is
                // always a new history row.
                var historyEntry = new UsersHistoryDBO
                {
                    EntityId = entityId,
                    Comments = comment,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                await _repo.InsertUsersHistory(historyEntry);
            }
        }

        /// <summary>
        /// Makes sure the organisation has a grid-preference header row, creating it on first use
        /// when the lookup returns 0. It then adds one named preference for a module under that
        /// header and answers the first id returned by the bulk insert, or 0 if none comes back.
        /// </summary>
        public int CreateOrgGridPreference(int orgId, UserGridPreferencesDTO preference)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var orgGridPreferenceId = _repo.GetOrgGridPreferenceByOrgId(orgId);
            if (orgGridPreferenceId == 0)
            {
                var orgGridPreferenceDBO = new OrgGridPreferenceDBO
                {
                    OrganisationId = orgId,
                    OrgGridPreferenceUId = RandomGenerationHelper.GenerateRandomUID(),
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };
                orgGridPreferenceId = organisationRepo.InsertOrgGridPreference(orgGridPreferenceDBO);
            }
            var orgGridPreferenceLookupDBO = new List<OrgGridPreferenceLookupDBO>{
            new OrgGridPreferenceLookupDBO
            {
                // Links the new preference to the header id, whether that header was found or just
                // created.
                OrganisationFilterPreferencesId = orgGridPreferenceId,
                MimetoModuleId = preference.MimetoModuleId,
                PreferenceName = preference.PreferenceName,
                PreferencesJson = preference.PreferencesJson,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                Status = RecordStatus.Active,
            }
        };

            return organisationRepo.InsertOrgGridPreferenceLookupBulk(orgGridPreferenceLookupDBO).FirstOrDefault();
        }

        /// <summary>
        /// Returns false only when the Users entry in PageFlags contains
        /// IsReportingManagerMultiSelect, that value is not true, and the request names more than
        /// one reporting manager. A missing entry or key allows any number, while a null or
        /// non-boolean value counts as false, so two managers are then refused.
        /// </summary>
        private async Task<bool> ValidateMultipleReportingManagersAllowed(int orgId, AddAllUserTypeRequest regRequest)
        {
            // Inside this method, _repo means this local TaltetorRepo and not the class field.
            var _repo = new TaltetorRepo(_connectionString);
            int setupModuleId = _repo.GetMimetoModuleIdByModuleName("Users");
            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreferences = await organisationRepo.GetOrganisationPreferences(orgId);
            // PageFlags holds a JSON array of objects, one per module, and each is read as a
            // dictionary so flags can be tested by key.
            var preferencesList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

            // Convert.ToInt32 accepts the id whether the JSON gave it as a number or as a numeric
            // string.
            var userModulePreferences  =preferencesList.FirstOrDefault(p =>
                p.TryGetValue("mimetoModuleId", out var id) && Convert.ToInt32(id) == setupModuleId
            );

            if (userModulePreferences != null && userModulePreferences.TryGetValue("IsReportingManagerMultiSelect", out var isMultiSelectObj))
            {
                bool isReportingManagerMultiSelect = false;
                if (isMultiSelectObj != null && bool.TryParse(isMultiSelectObj.ToString(), out bool parsed))
                {
                    isReportingManagerMultiSelect = parsed;
                }

                if (!isReportingManagerMultiSelect)
                {
                    if (regRequest.ReportingManagers?.Count > 1) return false; 
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the shared connection itself and closes it in finally only when this method opened
        /// it, so a failed Open is not followed by Close. On error it answers Error with the
        /// exception's own message.
        /// </summary>
        public async Task<BaseResponse> GetUserHealthRecordAsync(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            var opened = false;
            try
            {
                _conn.Open();
                opened = true;

                var healthRequests = await _repo.GetHealthRequestsByPatientAsync(orgId, userId);

                response.Status = ResponseStatus.Success;
                response.Data = new HealthRequestsListDTO
                {
                    HealthRequestList = healthRequests
                };
            }
            catch (Exception exception)
            {
                LogError(exception);
                response.Status = ResponseStatus.Error;
                response.Message = exception.Message;
            }
            finally
            {
                if (opened)
                {
                    _conn.Close();
                }
            }
            return response;
        }

        /// <summary>
        /// Keeps the user's training-batch membership in step with role changes. For added roles
        /// the user joins every linked batch they are not already in, and removed roles are passed
        /// to DeleteUserFromBatchParticipantByRoleIds. Nothing runs when both lists are null or
        /// empty, or when the Users flag EnableTniNominationButton is true.
        /// </summary>
        public void UpdateUserParticipationInTniBatch(int userId, 
            List<int> addedRoleIds = null, 
            List<int> deletedRoleIds = null)
        {
            if ((addedRoleIds == null || !addedRoleIds.Any()) &&
               (deletedRoleIds == null || !deletedRoleIds.Any()))
            {
                return;
            }
            var coursesRepo = new CoursesRepo(_conn);
            // Preferences come from the current user's organisation, not from a passed id, and the
            // async call is blocked on because this method is void and not async.
            var orgPreference = new OrganisationRepo(_conn).GetOrganisationPreferences(_currentUserDetails.OrgId).GetAwaiter().GetResult();

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreference.PageFlags);

            int userModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Users");

            var userModuleFlag = pageFlags.FirstOrDefault(p =>
                    p.ContainsKey("mimetoModuleId") &&
                    Convert.ToInt32(p["mimetoModuleId"]) == userModuleId);

            bool enableAutomaticAllocation = false;

            if (userModuleFlag != null && userModuleFlag.ContainsKey("EnableTniNominationButton"))
            {
                // TryParse leaves the flag false when the value is null or not a boolean string,
                // which lets the sync run.
                bool.TryParse(userModuleFlag["EnableTniNominationButton"]?.ToString(), out enableAutomaticAllocation);
            }

            if (!enableAutomaticAllocation)
            {
                /* ---------- ADDITION OF ROLES ---------- */
                if (addedRoleIds != null && addedRoleIds.Any())
                {
                    var batchIds = coursesRepo.FetchBatchIdsdsByRoleIds(addedRoleIds);

                    if (batchIds.Any())
                    {
                        // Example: the added roles map to batches {4,7,9} and the user is already
                        // in 7, so rows are added only for 4 and 9. Running the same change again
                        // adds nothing.
                        var batchesWhereUserExists = coursesRepo.FetchBatchIdsWhereGivenUserIdIsPartOf(batchIds, userId);
                        var remainingBatchIds = batchIds.Except(batchesWhereUserExists).ToList();

                        if (remainingBatchIds.Any())
                        {
                            var participants = remainingBatchIds
                                .Select(batchId => new BatchParticipantsDBO
                                {
                                    BatchId = batchId,
                                    UserId = userId,
                                    CreatedBy = _currentUserDetails.CurentUserId,
                                    CreatedOn = DateTime.UtcNow,
                                    ModifiedOn = DateTime.UtcNow,
                                    ModifiedBy = _currentUserDetails.CurentUserId,
                                    Status = (int)RecordStatus.Active
                                })
                                .ToList();

                            coursesRepo.BulkAddBatchParticipants(participants);
                        }
                    }
                }
                /* ---------- DELETION OF ROLES ---------- */
                if (deletedRoleIds != null && deletedRoleIds.Any())
                {
                    coursesRepo.DeleteUserFromBatchParticipantByRoleIds(deletedRoleIds, _currentUserDetails.CurentUserId, userId);
                }
            }
        }

        /// <summary>
        /// Returns false only when the Users flag IsValidationEnabledForFirstNameLastName parses as
        /// true and the repository finds a user with the same first and last name in the current
        /// organisation. userId and companyId are passed on to that lookup. With the flag off,
        /// missing or unparsable, any name is accepted.
        /// </summary>
        public async Task<bool> ValidateDuplicateFirstNameAndLastNames(string firstName, string lastName, int? userId = null, int? companyId = null)
        {
            var taltetorRepo = new TaltetorRepo(_connectionString);
            int setupModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Users");
            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreferences = await organisationRepo.GetOrganisationPreferences(_currentUserDetails.OrgId);
            var preferencesList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

            var userModulePreferences = preferencesList.FirstOrDefault(p =>
                p.TryGetValue("mimetoModuleId", out var id) && Convert.ToInt32(id) == setupModuleId
            );

            bool enableFirstNameLastNameValidation = false;

            if (userModulePreferences != null && userModulePreferences.ContainsKey("IsValidationEnabledForFirstNameLastName") && 
                bool.TryParse(userModulePreferences["IsValidationEnabledForFirstNameLastName"].ToString(), out bool parsedValue))
            {
                enableFirstNameLastNameValidation = parsedValue;
            }

            if (enableFirstNameLastNameValidation)
            {
                var existingUser = _repo.GetUserByFirstAndLastName(firstName, lastName, _currentUserDetails.OrgId, userId, companyId);
                if (existingUser != null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Answers 404 OrgNotFound when the organisation does not exist. With a module name, the
        /// role ids with full access to that module are passed to the query, and users without a
        /// user name are dropped from the result, which is wrapped in an anonymous object with a
        /// users property. This method has no try/catch, so repository exceptions reach the caller.
        /// </summary>
        public async Task<BaseResponse> GetUsersByAssetType(int orgId, int assetTypeId, List<int> siteIds, string moduleName = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            var organization = await new OrganisationRepo(_connectionString)
                .GetOrgById(orgId);

            if (organization == null)
            {
                response.Status = ResponseStatus.Fail;
                response.ErrorCode = ErrorCode.OrgNotFound;
                response.HttpStatusCode = 404;
                return response;
            }

            var moduleRoleIds = GetModuleRolesIfApplicable(orgId, moduleName);

            var users = _repo.GetUsersByAssetType(orgId, assetTypeId, siteIds, moduleRoleIds);

            users = users
            .Where(x => !string.IsNullOrWhiteSpace(x.UserName))
            .ToList();

            response.Status = ResponseStatus.Success;
            response.Data = new { users };
            return response;
        }

        private List<int> GetModuleRolesIfApplicable(int orgId, string moduleName)
        {
            // A blank module name returns null rather than an empty list, and the caller passes
            // that null to the repository unchanged.
            if (string.IsNullOrWhiteSpace(moduleName))
                return null;

            // The name is expanded by GetModuleNamesIncludingKeyAndValues before the full-access
            // roles are looked up for the organisation.
            var moduleNames = GetModuleNamesIncludingKeyAndValues(moduleName);
            return _repo.GetRolesWithFullAccess(moduleNames, orgId);
        }

        /// <summary>
        /// Marks the user's mobile number as OTP-disabled, deactivates the OTPs for that number,
        /// and creates a new OTP valid for the configured number of minutes, which is returned with
        /// that duration set on it. Deactivation runs before creation, so the new OTP is not among
        /// those deactivated.
        /// </summary>
        public BaseResponse DisableOtpForUser(DisableOtpRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var user = _repo.GetUserById(request.UserId);
                if (user == null)
                {
                    response.Message = "Active user not found for given mobile.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                _repo.InsertDisabledOtpNumber(user.MobileNumber, user.CountryCode);

                int otpDisableDuration = GetOtpDisableDuration(2);

                _repo.DeactivateOtps(user.CountryCode, user.MobileNumber);
                var otp = _repo.CreateOTP(user.CountryCode, user.MobileNumber, otpDisableDuration, "");

                otp.OtpDisableDurationInMinutes = otpDisableDuration;

                response.Status = ResponseStatus.Success;
                response.Message = $"Generated dummy OTP for this user which will be" +
                                    $" expired in {otpDisableDuration} minutes.";
                response.Data = new BaseResponseData { Otp = otp };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e);
            }

            return response;
        }

        /// <summary>
        /// Reads OTP_DISABLE_DURATION_IN_MIN. A missing or non-numeric setting yields defaultValue,
        /// so "abc" gives 2 for the call above, while zero or negative numbers parse and are used
        /// as they are.
        /// </summary>
        static int GetOtpDisableDuration(int defaultValue)
        {
            return int.TryParse(ConfigurationManager.AppSettings["OTP_DISABLE_DURATION_IN_MIN"],
                out int duration) ? duration : defaultValue;
        }

        /// <summary>
        /// Gives the user every active asset type of the organisation, but only when the user has
        /// none there yet; a user with any existing asset type is left unchanged. user.Id must have
        /// a value, or .Value throws.
        /// </summary>
        public void LinkAssetTypeToUser(UserDBO user, PwaOtpVerificationDTO pwaOtpVerification)
        {
            var assetsRepo = new AssetsRepo(_conn);

            var existingAssetTypes = _repo.GetAssetTypesByUserId(user.Id.Value, pwaOtpVerification.OrgId);

            if (!existingAssetTypes.Any())
            {
                var activeAssetTypeIds = assetsRepo
                    .GetActiveAssetTypeIdsByOrganisation(pwaOtpVerification.OrgId);

                if (activeAssetTypeIds.Any())
                {
                    _repo.InsertUserAssetTypes(
                        user.Id.Value,
                        activeAssetTypeIds,
                        user.Id.Value,
                        pwaOtpVerification.OrgId
                    );
                }
            }
        }

        /// <summary>
        /// Turns the request's module mappings into user module-type rows inside the caller's
        /// transaction. It returns at once without mappings, and otherwise requires the first
        /// MimetoRoleId to be positive or throws InvalidOperationException. A module whose
        /// ModuleTypeIds is an empty list, not null, has all its types deactivated, and the other
        /// modules add one row per distinct type. Rows are inserted when the user had no mappings
        /// for that role and otherwise deduplicated and updated.
        /// </summary>
        private async Task CreateUserModuleAssociationsAsync(int userId, AddAllUserTypeRequest regRequest
            , MySqlTransaction transaction)
        {
            var assoc = regRequest.ModuleAssociations;
            if (assoc?.ModuleMappings == null || !assoc.ModuleMappings.Any())
                return;

            int organisationId = _currentUserDetails.OrgId;
            int createdBy = _currentUserDetails.CurentUserId;

            if (regRequest.MimetoRoleId == null || !regRequest.MimetoRoleId.Any() || regRequest.MimetoRoleId.First() <= 0)
                throw new InvalidOperationException("MIMETO Role Id is required for module mapping");

            // Only the first role id is used, even when the request lists several.
            int mimetoRoleId = regRequest.MimetoRoleId.First();

            // Check if mappings exist
            bool hasExisting = await _repo.UserHasAnyModuleMappings(
                organisationId, userId, mimetoRoleId
            ).ConfigureAwait(false);

            var newMappings = new List<UserModuleTypeMappingDbo>();

            // Process all modules
            foreach (var moduleConfig in assoc.ModuleMappings)
            {
                // An empty list means deactivate. A null ModuleTypeIds goes to AddModuleMappings,
                // which adds no rows for it.
                if (moduleConfig.ModuleTypeIds != null && moduleConfig.ModuleTypeIds.Count == 0)
                {
                    // Deactivate all module types for this module
                    await _repo.DeactivateAllModuleTypesForModuleAsync(
                        organisationId, userId, moduleConfig.ModuleId, transaction
                    );
                }
                else
                {
                    AddModuleMappings(
                        newMappings, moduleConfig, organisationId,
                        userId, mimetoRoleId, createdBy);
                }
            }

            // When every module was a deactivation or had no types, no insert or update runs.
            if (!newMappings.Any())
                return;

            // Insert or update
            if (!hasExisting)
            {
                await _repo.InsertUserModuleTypeMappingsAsync(newMappings, transaction)
                    .ConfigureAwait(false);
            }
            else
            {
                // Deduplicate mappings
                var uniqueMappings = newMappings
                    .GroupBy(x => new { x.ModuleId, x.ModuleTypeId })
                    .Select(g => g.First())
                    .ToList();

                // Rows are first deduplicated by module and type. For example, module 3 sent twice
                // with types {5,6} and {6} leaves only (3,5) and (3,6).
                await UpdateUserModuleAssociationsAsync(
                    organisationId, userId, mimetoRoleId, uniqueMappings, transaction
                ).ConfigureAwait(false);
            }
        }

        private void AddModuleMappings(
            List<UserModuleTypeMappingDbo> mappings,
            ModuleTypeDto config,
            int organisationId, int userId,
            int mimetoRoleId, int createdBy)
        {
            if (config == null || config.ModuleTypeIds == null || !config.ModuleTypeIds.Any())
                return;

            // Duplicates within one module's list are removed, so [5,5,6] gives two rows.
            var distinctModuleTypeIds = config.ModuleTypeIds.Distinct().ToList();

            foreach (var moduleTypeId in distinctModuleTypeIds)
            {
                // Each row is stamped Active with the acting user and the UTC time, and modified
                // fields are not set here.
                var mapping = new UserModuleTypeMappingDbo
                {
                    OrganisationId = organisationId,
                    UserId = userId,
                    MimetoRoleId = mimetoRoleId,
                    ModuleId = config.ModuleId,
                    ModuleTypeId = moduleTypeId,
                    IsActive = RecordStatus.Active,
                    Status = RecordStatus.Active,
                    CreatedBy = createdBy,
                    CreatedOn = DateTime.UtcNow
                };
                mappings.Add(mapping);
            }
        }

        /// <summary>
        /// Fills in filter defaults, reads module settings from the organisation's Preferences
        /// JSON, and passes the ids of modules with IsVisible equal to 1, together with everything
        /// else, to BuildUserModuleTypes. Errors answer Error with the exception message.
        /// </summary>
        public async Task<BaseResponse> GetUserModuleTypes(
            int orgId, UserModuleTypeFilterDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The filter is changed in place, so a caller holding the same object sees the
                // defaulted UserId and SiteIds.
                filter ??= new UserModuleTypeFilterDto();
                if (filter.UserId <= 0)
                    filter.UserId = _currentUserDetails.CurentUserId;

                // With no sites given, the query uses every site the user can access in this
                // organisation.
                if (filter.SiteIds == null || filter.SiteIds.Count == 0)
                {
                    var incidentsRepo = new IncidentsRepo(_conn);
                    filter.SiteIds = incidentsRepo.GetUserAccessibleSites(orgId, filter.UserId);
                }

                var organisationRepo = new OrganisationRepo(_conn);
                var orgPrefs = await organisationRepo.GetOrganisationPreferences(orgId);

                var modulesConfig = new List<Modules>();
                // Missing or blank Preferences, or JSON null, leave an empty module list, so no
                // module is visible.
                if (orgPrefs != null && !string.IsNullOrWhiteSpace(orgPrefs.Preferences))
                {
                    modulesConfig = JsonConvert.DeserializeObject<List<Modules>>(orgPrefs.Preferences) 
                        ?? new List<Modules>();
                }

                var visibleModules = new HashSet<int>();
                visibleModules = new HashSet<int>(
                    modulesConfig
                    .Where(m => m.IsVisible == 1)
                    .Select(m => m.Id)
                    );

                var userModuleTypes = BuildUserModuleTypes(orgId, modulesConfig, filter, visibleModules);

                response.Status = ResponseStatus.Success;
                response.Data = userModuleTypes;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Matches the name ignoring case, among visible modules only. Empty configuration, a blank
        /// name, or a name that matches only hidden modules returns null.
        /// </summary>
        private Modules FindModule(List<Modules> modulesConfig, string moduleName)
        {
            if (modulesConfig == null || modulesConfig.Count == 0)
                return null;

            if (string.IsNullOrWhiteSpace(moduleName))
                return null;

            return modulesConfig
                .FirstOrDefault(m =>
                    string.Equals(m.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) &&
                    m.IsVisible == 1);
        }

    }

}
