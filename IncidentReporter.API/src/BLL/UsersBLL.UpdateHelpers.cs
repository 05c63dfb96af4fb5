/*
 * Private helpers that carry out a user update within the current organisation. They validate the
 * request, merge its fields into the stored user, and build or update the login record with given
 * or generated passwords. They also insert the organisation membership, then link the user to
 * divisions, roles, incident sites, course batches and KPI expected numbers. All of them share the
 * class's _repo, _conn and _currentUserDetails, whose OrgId scopes every membership and lookup.
 * ValidateUserUpdate writes resolved CountryId, WhatsAppCountryId and a zero-trimmed MobileNumber
 * back into the request, and UpdateUserDetails then reads them, so validation must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using System.Net.Http;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using AutoMapper;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.IO.Compression;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Turns each requested expected number into a KPI row, but only when its MasterLookupId
        /// matches one of the organisation's existing configs for the KPI master. All matching rows
        /// are then sent to the repository in one update call, with the user recorded as the
        /// modifier and Status set to 1.
        /// </summary>
        private async Task UpdateUserKPIsConfiguration(UserKpiUpdateDBO config, int userId, int orgId)
        {
            var kpiRepo = new EmployeeKpiRepo(_conn);

            // Read once so every row in this batch carries the identical ModifiedOn value.
            DateTime now = DateTime.UtcNow;

            var existingConfigs = await kpiRepo.GetUserKpiMasterConfigs(orgId, config.KpiMasterId);
            // Maps lookup id to config row id; ToDictionary throws if two configs share a lookup
            // id. Example: configs {lookup 7 → id 40, lookup 9 → id 41} and a request for lookup 9
            // with value 12 give one row with config id 41 and expected 12, while a request for
            // lookup 5 is dropped.
            var lookupToConfigMap = existingConfigs.ToDictionary(c => c.UserKpiMasterLookupId, c => c.Id);
            var updatedKpis = new List<UserKpiDBO>();

            foreach (var numberRequest in config.ExpectedNumbers)
            {
                // Only update if this user has a config for this KPI
                if (lookupToConfigMap.TryGetValue(numberRequest.MasterLookupId, out int configId))
                {
                    var kpi = new UserKpiDBO
                    {
                        UserId = userId,
                        OrganisationId = orgId,
                        ExpectedNumbers = numberRequest.Value,
                        UserKpiMasterLookupId = numberRequest.MasterLookupId,
                        UserKpiMasterConfigId = configId,
                        StartDate = config.StartDate,
                        EndDate = config.EndDate,
                        ModifiedOn = now,
                        ModifiedBy = userId,
                        Status = 1
                    };

                    updatedKpis.Add(kpi);
                }
            }

            // Skips the repository call when nothing matched, such as for an empty ExpectedNumbers
            // list.
            if (updatedKpis.Any())
            {
                await kpiRepo.UpdateUserKpisAsync(updatedKpis);
            }
        }


        /// <summary>
        /// Returns true only after setting response.Status to Success; the first failing check
        /// returns false. Some failures put an anonymous { message } into response.Data, others set
        /// Message and ErrorCode, so callers must read both. The request itself is mutated along
        /// the way.
        /// </summary>
        private bool ValidateUserUpdate(AddAllUserTypeRequest regRequest, int userId, bool loginUsingUid, bool isPortalUser, bool isAppUser, UserOrganisationDBO existingAdmin, bool useDomainUserFlow, out BaseResponse response)
        {
            // Starting at Fail means every early return carries a failure status even where only
            // Data is filled.
            response = new BaseResponse(ResponseStatus.Fail);

            // IsActive is compared with true, so null and false both skip the country lookups, the
            // required-field checks and the mobile trim.
            if (regRequest.IsActive == true)
            {
                if (!String.IsNullOrWhiteSpace(regRequest.CountryCode))
                {
                    // Overwrites any CountryId in the request; a lookup result of 0 is treated as
                    // an unknown code.
                    regRequest.CountryId = _repo.GetCountryIdByCountryCode(regRequest.CountryCode);

                    if (regRequest.CountryId == 0)
                    {
                        response.Data = new { message = "Please Enter Valid Country Code." };
                        return false;
                    }
                }

                // CompanyId is mandatory
                if (!regRequest.CompanyId.HasValue)
                {
                    response.Data = new { message = "Company Id is required" };
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode))
                {
                    regRequest.WhatsAppCountryId = _repo.GetCountryIdByCountryCode(regRequest.WhatsAppCountryCode);

                    if (regRequest.WhatsAppCountryId == 0)
                    {
                        response.Data = new { message = "Please Enter Valid Whatsapp Country Code." };
                        return false;
                    }
                }

                if (!string.IsNullOrWhiteSpace(regRequest.MobileNumber))
                {
                    // Removes every leading zero, so "0044" becomes "44" and "000" becomes an
                    // empty string, which the later blank checks and UpdateUserDetails treat as no
                    // number (clearing it).
                    regRequest.MobileNumber = regRequest.MobileNumber.TrimStart(new Char[] { '0' });
                }
            }

            // In the domain flow, identifier uniqueness is delegated to an organisation-scoped
            // helper; otherwise the repository checks below run instead.
            if (useDomainUserFlow)
            {
                if (regRequest.IsActive == true)
                {
                    // Domain-flow portal users must have a unique id, whereas the other flow
                    // requires an email for them.
                    if (isPortalUser && string.IsNullOrWhiteSpace(regRequest.UserUid))
                    {
                        response.Data = new { message = "Please enter unique user id" };
                        return false;
                    }

                    if (isAppUser && string.IsNullOrWhiteSpace(regRequest.MobileNumber) && string.IsNullOrWhiteSpace(regRequest.UserUid))
                    {
                        response.Data = new { message = "Please Enter at least one of mobile or unique user id for app user" };
                        return false;
                    }
                }

                // Runs whether or not the user is active, and receives the same response object so
                // it can write its own failure details.
                if (!ValidateUserIdentifiersForOrganisation(regRequest, _currentUserDetails.OrgId, regRequest.CountryId, userId, response))
                {
                    return false;
                }
            }
            else
            {
                // A true result from this check, for the number with the resolved CountryId,
                // rejects the update with MobileInUse. CountryId is still 0 here when no
                // CountryCode was supplied or the user is inactive.
                if (!string.IsNullOrWhiteSpace(regRequest.MobileNumber) && _repo.CheckIfMobileNumberIsUnique(userId, regRequest.MobileNumber, regRequest.CountryId))
                {

                    response.ErrorCode = ErrorCode.MobileInUse;
                    response.Message = @"The entered Mobile number is already in use by some other user.";
                    response.Status = ResponseStatus.Fail;
                    return false;
                }

                // The unique id is only checked when login is by uid.
                if (loginUsingUid && _repo.CheckIfUserUidIsUnique(userId, regRequest.UserUid))
                {
                    response.ErrorCode = ErrorCode.UIdInUse;
                    response.Message = @"The entered unique user id is already in use by some other user.";
                    response.Status = ResponseStatus.Fail;
                    return false;
                }

                if (regRequest.IsActive == true)
                {
                    if (isPortalUser && string.IsNullOrWhiteSpace(regRequest.Email))
                    {
                        response.Message = @"Please enter email for portal user";
                        response.Status = ResponseStatus.Fail;
                        return false;
                    }

                    if (isAppUser && string.IsNullOrWhiteSpace(regRequest.UserUid) && string.IsNullOrWhiteSpace(regRequest.MobileNumber))
                    {
                        response.Message = @"Please enter mobile number/unique id for app user";
                        response.Status = ResponseStatus.Fail;
                        return false;
                    }
                }

                // The combined check is passed CountryCode rather than CountryId, and runs when
                // any one of the three identifiers is present.
                if (!string.IsNullOrWhiteSpace(regRequest.Email) || !string.IsNullOrWhiteSpace(regRequest.MobileNumber) || !string.IsNullOrWhiteSpace(regRequest.UserUid))
                {
                    if (_repo.CheckIfMobileNumberEmailUserUidIsUnique(regRequest.MobileNumber, regRequest.CountryCode, regRequest.Email, regRequest.UserUid, userId))
                    {
                        response.ErrorCode = ErrorCode.EmailIdInUse;
                        response.Message = @"The entered Email id is already in use";
                        response.Status = ResponseStatus.Fail;
                        return false;
                    }
                }

                // A CountryId of 0 is replaced by the fixed id 11 for this lookup, and userId is
                // passed as a string. Any match fails with Status Error rather than Fail.
                var checkExist = _repo.GetUserByEmailOrMobileOrUid(regRequest.Email, regRequest.MobileNumber, regRequest.CountryId == 0 ? 11 : regRequest.CountryId, regRequest.UserUid, userId.ToString());
                if (checkExist != null)
                {
                    response.ErrorCode = ErrorCode.UserAlreadyExists;
                    // Being a verbatim string, the message keeps the line break and leading spaces
                    // shown here.
                    response.Message = @"A user with the same email or mobile number 
               or unique id already exists in the organization.";
                    response.Status = ResponseStatus.Error;
                    return false;
                }

            }

            // Password rules apply only to active domain-flow portal users, and only once every
            // identifier check has passed.
            if (regRequest.IsActive == true && useDomainUserFlow && isPortalUser && !ValidateDomainUserPassword(regRequest, response))
            {
                return false;
            }

            response.Status = ResponseStatus.Success;
            return true;
        }

        /// <summary>
        /// Merges the request into the loaded user and persists it. Most optional strings follow
        /// three cases: null keeps the stored value, blank clears it to null, and anything else
        /// replaces it. For example, an Address of null leaves it alone, while "  " stores null.
        /// </summary>
        private void UpdateUserDetails(UserDBO user, AddAllUserTypeRequest regRequest, int userId, bool loginUsingUid, bool loginUsingEmail, bool preserveEmailWhenOmitted)
        {
            // These use ??, so a blank name is stored as given rather than cleared.
            user.FirstName = regRequest.FirstName ?? user.FirstName;
            user.LastName = regRequest.LastName ?? user.LastName;
            user.FatherName = (regRequest.FatherName != null ? (string.IsNullOrWhiteSpace(regRequest.FatherName) ? null : regRequest.FatherName) : user.FatherName);
            // A CountryId of 0 means not supplied, so the stored id is kept.
            user.CountryId = (regRequest.CountryId == 0 ? user.CountryId : regRequest.CountryId);
            user.WhatsAppNumber = (regRequest.WhatsAppNumber != null ? (string.IsNullOrWhiteSpace(regRequest.WhatsAppNumber) ? null : regRequest.WhatsAppNumber) : user.WhatsAppNumber);
            user.WhatsAppCountryCode = (regRequest.WhatsAppCountryCode != null ? (string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode) ? null : regRequest.WhatsAppCountryCode) : user.WhatsAppCountryCode);
            user.WhatsAppCountryId = (regRequest.WhatsAppCountryId == 0 ? user.WhatsAppCountryId : regRequest.WhatsAppCountryId);
            user.Address = (regRequest.Address != null ? (string.IsNullOrWhiteSpace(regRequest.Address) ? null : regRequest.Address) : user.Address);
            user.CountryCode = (regRequest.CountryCode != null ? (string.IsNullOrWhiteSpace(regRequest.CountryCode) ? null : regRequest.CountryCode) : user.CountryCode);
            user.MobileNumber = (regRequest.MobileNumber != null ? (string.IsNullOrWhiteSpace(regRequest.MobileNumber) ? null : regRequest.MobileNumber) : user.MobileNumber);
            // Unlike the other fields, an omitted (null) Email clears the stored one unless
            // preserveEmailWhenOmitted is set.
            user.Email = (regRequest.Email != null ? (string.IsNullOrWhiteSpace(regRequest.Email) ? null : regRequest.Email) : (preserveEmailWhenOmitted ? user.Email : null));

            // Clearing the mobile also clears its country code and id, overriding whatever the
            // request carried for them just above.
            if (regRequest.MobileNumber != null && string.IsNullOrWhiteSpace(regRequest.MobileNumber))
            {
                user.CountryCode = null;
                user.CountryId = null;
            }

            if (regRequest.WhatsAppNumber != null && string.IsNullOrWhiteSpace(regRequest.WhatsAppNumber))
            {
                user.WhatsAppCountryCode = null;
                user.WhatsAppCountryId = null;
            }

            // UserUid only changes when login is by uid and the request supplies a non-null value.
            user.UserUid = (!loginUsingUid ? user.UserUid : (regRequest.UserUid ?? user.UserUid));
            user.EmergencyContactName = regRequest.EmergencyContactName ?? user.EmergencyContactName;
            user.EmergencyContactNumber = regRequest.EmergencyContactNumber ?? user.EmergencyContactNumber;
            user.EmployeeNumber = regRequest.EmployeeNumber ?? user.EmployeeNumber;
            user.ReportingManager = regRequest.ReportingManager ?? user.ReportingManager;
            user.DateOfBirth = regRequest.DateOfBirth ?? user.DateOfBirth;
            user.DateOfJoining = regRequest.DateOfJoining ?? user.DateOfJoining;
            user.Gender = regRequest.Gender ?? user.Gender;
            // Forces the target id so the update hits this user's row whatever the loaded object
            // held.
            user.Id = userId;
            // Copied with no fallback, so the request value always replaces the stored one.
            user.DesignationId = regRequest.DesignationId;

            _repo.UpdateAllUserTypeDetails(user);
        }

        /// <summary>
        /// Builds, but does not save, a login record for a user who has none. The out parameters
        /// return the plain passwords that were given or generated, and stay empty when none were
        /// set.
        /// </summary>
        private UserLoginDBO CreateNewUserLogin(AddAllUserTypeRequest regRequest, int userId, bool loginUsingUid, bool loginUsingEmail, bool isPortalUser, bool useOrganisationScopedLogin, out string originalPassword, out string originalAppPassword)
        {
            originalPassword = string.Empty;
            originalAppPassword = string.Empty;

            var userLogin = new UserLoginDBO
            {
                UserId = userId,
                OrganisationId = useOrganisationScopedLogin ? (int?)_currentUserDetails.OrgId : null,
                Email = null,
                UserUid = (loginUsingUid ? regRequest.UserUid : null)
            };

            // App password precedence: an explicit value, then a random one when org-scoped with
            // RegeneratePassword true, otherwise none.
            if (!string.IsNullOrWhiteSpace(regRequest.AppPassword))
            {
                userLogin.AppPassword = regRequest.AppPassword;
                originalAppPassword = regRequest.AppPassword;
            }
            else
            {
                if (useOrganisationScopedLogin && regRequest.RegeneratePassword == true)
                {
                    userLogin.AppPassword = PasswordHelper.GenerateRandomPassword();
                    originalAppPassword = userLogin.AppPassword;
                }
            }

            // Non-portal users get neither a login email nor a portal password.
            if (isPortalUser)
            {
                userLogin.Email = loginUsingEmail ? regRequest.Email : null;

                // A password is generated unless org-scoped with AutoCreatePassword explicitly
                // false. With org scope, null generates one, while false takes the request's
                // Password.
                if (!useOrganisationScopedLogin || regRequest.AutoCreatePassword != false)
                {
                    // Settings are only read in org-scoped mode. A missing or blank
                    // PortalPasswordRegExp falls back to a plain random password.
                    var orgSettings = useOrganisationScopedLogin ? _repo.GetOrganisationSettingsByOrgId(_currentUserDetails.OrgId) : null;
                    string passwordRegExp = orgSettings?.AdditionalSettings?.PortalPasswordRegExp;
                    userLogin.Password = string.IsNullOrWhiteSpace(passwordRegExp) ? PasswordHelper.GenerateRandomPassword() : PasswordHelper.GeneratePasswordFromRegex(passwordRegExp);
                }
                else
                {
                    userLogin.Password = regRequest.Password;
                }

                // When the request's Password is copied, this reports it as is, which may be null.
                originalPassword = userLogin.Password;
            }

            return userLogin;
        }

        /// <summary>
        /// Builds a UserDBO carrying login fields and saves it through UpdateUsersLogin. Email is
        /// decided by several successive steps, each able to override the one before.
        /// </summary>
        private void UpdateExistingUserLogin(UserLoginDBO existingUserLoginRecord, AddAllUserTypeRequest regRequest, int userId, bool loginUsingUid, bool loginUsingEmail, bool isPortalUser, bool useOrganisationScopedLogin, out string originalPassword, out string originalAppPassword)
        {
            originalPassword = string.Empty;
            originalAppPassword = string.Empty;

            var userLogin = new UserDBO
            {
                Id = userId,
                OrganisationId = useOrganisationScopedLogin ? (int?)_currentUserDetails.OrgId : null,
                UserUid = regRequest.UserUid,
                Email = useOrganisationScopedLogin ? existingUserLoginRecord.Email : null
            };

            // The final uid is the request's only when login is by uid, otherwise null, replacing
            // the initializer value.
            userLogin.UserUid = (loginUsingUid ? regRequest.UserUid : null);

            // Keeps the stored portal password; a blank stored value becomes null.
            userLogin.Password = (!string.IsNullOrWhiteSpace(existingUserLoginRecord.Password)) ? existingUserLoginRecord.Password : null;
            // App password: an explicit value, else regenerated when org-scoped with
            // RegeneratePassword true, else the stored one. originalAppPassword stays empty when
            // the stored one is kept.
            if (!string.IsNullOrWhiteSpace(regRequest.AppPassword))
            {
                userLogin.AppPassword = regRequest.AppPassword;
                originalAppPassword = regRequest.AppPassword;
            }
            else
            {
                if (useOrganisationScopedLogin && regRequest.RegeneratePassword == true)
                {
                    userLogin.AppPassword = PasswordHelper.GenerateRandomPassword();
                    originalAppPassword = userLogin.AppPassword;
                }
                else
                {
                    userLogin.AppPassword = existingUserLoginRecord.AppPassword;
                }
            }

            if (isPortalUser)
            {
                // Uses the same null/blank/value rule as UpdateUserDetails, falling back to the
                // stored email only in org-scoped mode.
                userLogin.Email = regRequest.Email != null ? (string.IsNullOrWhiteSpace(regRequest.Email) ? null : regRequest.Email) : (useOrganisationScopedLogin ? existingUserLoginRecord.Email : null);
            }
            // Applies the same email rule again whenever this repository check is true, even for
            // non-portal users.
            if (_repo.CheckIfUserExists(userId, true))
            {
                userLogin.Email = regRequest.Email != null ? (string.IsNullOrWhiteSpace(regRequest.Email) ? null : regRequest.Email) : (useOrganisationScopedLogin ? existingUserLoginRecord.Email : null);
            }

            // A portal user whose login had no email gets no stored fallback. If no stored
            // password exists either, a random one is generated and reported through
            // originalPassword.
            if (isPortalUser && existingUserLoginRecord.Email == null)
            {
                userLogin.Email = regRequest.Email != null ? (string.IsNullOrWhiteSpace(regRequest.Email) ? null : regRequest.Email) : null;
                if (string.IsNullOrWhiteSpace(userLogin.Password))
                {
                    userLogin.Password = PasswordHelper.GenerateRandomPassword();
                    originalPassword = userLogin.Password;
                }
            }

            // For org-scoped portal users with AutoCreatePassword false, the request's password
            // replaces any stored or generated one.
            if (useOrganisationScopedLogin & isPortalUser && regRequest.AutoCreatePassword == false)
            {
                userLogin.Password = regRequest.Password;
                originalPassword = userLogin.Password;
            }

            _repo.UpdateUsersLogin(userLogin);
        }

        /// <summary>
        /// Inserts a new approved user–organisation row. It then links the user to each division
        /// entry whose Role equals roleId and that has no existing link for this user and role.
        /// </summary>
        private void UpdateNonAdminRole(UserDBO user, AddAllUserTypeRequest regRequest, int roleId, int userId, List<UserDivisionDBO> divisions)
        {
            var userOrg = new UserOrganisationDBO
            {
                OrganisationId = _currentUserDetails.OrgId,
                UserId = user.Id,
                UserType = regRequest.UserType ?? null,
                VerificationStatus = VerificationStatus.Approved,
                IsPortalUser = roleId != 2,
                Role = (Role)roleId,
                IsSelectAll = regRequest.IsSelectAll,
                IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                ShowAllIncidents = regRequest.ShowAllIncidents,
                ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications,
                SeeAllPtws = regRequest.SeeAllPtws,
                SeeAllInspections = regRequest.SeeAllInspections,
                ExemptFromGeofencing = regRequest.ExemptFromGeofencing,
                SendNotificationsOnCheckedOut = regRequest.SendNotificationsOnCheckedOut,
                AdditionalQualifications = string.IsNullOrWhiteSpace(regRequest.AdditionalQualifications) ? null : regRequest.AdditionalQualifications.Trim(),
                IsActive = regRequest.IsActive,
                ContractStartedOn = regRequest.ContractStartedOn ?? null,
                ContractEndsOn = regRequest.ContractEndsOn ?? null,
                UserCreationSource = UserCreationSource.Api
            };

            // The repository returns the new row id.
            userOrg.Id = _repo.InsertUserOrganisation(userOrg);

            var newDivisionUsers = new List<UserDivisionDBO>();
            if (divisions.Count > 0)
            {
                for (int j = 0; j < divisions.Count; j++)
                {
                    if (roleId == divisions[j].Role)
                    {
                        // DivisionId is cast from a nullable, so each matching entry must carry
                        // one or the cast throws.
                        var divisionExist = _repo.GetDivisionByUserIdAndRoleId((int)divisions[j].DivisionId, userId, roleId);
                        if (divisionExist == null)
                        {
                            // Sets UserId on the caller's own list entries before they are saved.
                            divisions[j].UserId = userId;
                            newDivisionUsers.Add(divisions[j]);
                        }
                    }
                }

                if (newDivisionUsers.Count > 0)
                {
                    // All new links are written in one call, and only when at least one was found.
                    DivisionsRepo divisionRepo = new DivisionsRepo(_conn);
                    divisionRepo.CreateDivisionUsers(newDivisionUsers);
                }
            }
        }

        /// <summary>
        /// Inserts an approved portal membership with no division handling. UserLoginId comes from
        /// the existing login record when given, otherwise from userLogin, so at least one of them
        /// must be non-null.
        /// </summary>
        private void UpdateAdminRole(UserDBO user, AddAllUserTypeRequest regRequest, UserLoginDBO existingUserLoginRecord, UserLoginDBO userLogin, int roleId)
        {

            var userOrg = new UserOrganisationDBO
            {
                OrganisationId = _currentUserDetails.OrgId,
                UserId = user.Id,
                UserLoginId = existingUserLoginRecord != null ? existingUserLoginRecord.Id : userLogin.Id,
                VerificationStatus = VerificationStatus.Approved,
                IsPortalUser = true,
                Role = (Role)roleId,
                IsSelectAll = regRequest.IsSelectAll,
                IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications,
                SeeAllPtws = regRequest.SeeAllPtws,
                SeeAllInspections = regRequest.SeeAllInspections,
                ShowAllIncidents = regRequest.ShowAllIncidents,
                AdditionalQualifications = string.IsNullOrWhiteSpace(regRequest.AdditionalQualifications) ? null : regRequest.AdditionalQualifications.Trim(),
                UserType = regRequest.UserType ?? null,
                IsActive = regRequest.IsActive,
                ExemptFromGeofencing = regRequest.ExemptFromGeofencing,
                SendNotificationsOnCheckedOut = regRequest.SendNotificationsOnCheckedOut,
                ContractStartedOn = regRequest.ContractStartedOn ?? null,
                ContractEndsOn = regRequest.ContractEndsOn ?? null,
                UserCreationSource = UserCreationSource.Api
            };
            userOrg.Id = _repo.InsertUserOrganisation(userOrg);
        }

        /// <summary>
        /// Adds each role the user lacks in the current organisation, skipping ones already held.
        /// </summary>
        private void InsertMimetoRolesIfNotExists(int userId, List<int> newMimetoRoleIds)
        {
            foreach (var mimetoRoleId in newMimetoRoleIds)
            {
                var userMimetoRoleExist = _repo.GetUserMimetoRoleByUserIdRoleIdOrgId(userId, mimetoRoleId, _currentUserDetails.OrgId);
                if (userMimetoRoleExist == null)
                {
                    var userMimetoRole = new UserMimetoRoleDBO
                    {
                        UserId = userId,
                        MimetoRoleId = mimetoRoleId,
                        OrgId = _currentUserDetails.OrgId
                    };
                    _repo.InsertUserMimetoRoles(userMimetoRole);
                }
            }

            // Runs with the full id list, including roles that already existed.
            UpdateUserParticipationInTniBatch(userId, newMimetoRoleIds, null);
        }

        /// <summary>
        /// Links the user to incident sites not already listed in orgIncidentLocations and not
        /// already linked to this user. A null list does nothing. Example: sites {3, 5} with org
        /// locations {5} leave only site 3 to check and insert.
        /// </summary>
        private void InsertIncidentSitesForUser(List<IncidentSitesDBO> incidentSitesList, List<int> orgIncidentLocations, int userId)
        {
            if (incidentSitesList != null)
            {
                foreach (var incidentSite in incidentSitesList)
                {
                    var isPresent = false;
                    // The scan continues after a match; the flag only needs to be set once.
                    foreach (var locId in orgIncidentLocations)
                    {
                        if (locId == incidentSite.Id)
                        {
                            isPresent = true;
                        }
                    }

                    if (isPresent == false)
                    {
                        var userIncidentSiteExist = _repo.GetIncidentSiteByUserIdAndLocationId(userId, incidentSite.Id);
                        if (userIncidentSiteExist == null)
                        {
                            _repo.InsertIncidentSites(incidentSite.Id, userId);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Removes the user from each listed batch that belongs to the current organisation and has
        /// them as a participant. Unknown ids are skipped.
        /// </summary>
        private void DeleteUserFromBatchesInternal(List<int> deleteBatchIds, int userId)
        {
            CoursesRepo coursesRepo = new CoursesRepo(_conn);
            var moderatorUserId = _currentUserDetails.CurentUserId;
            var orgId = _currentUserDetails.OrgId;
            foreach (int batchId in deleteBatchIds)
            {
                CourseBatchesDBO batch = coursesRepo.GetBatchByIdAndOrgId(batchId, orgId);
                if (batch != null)
                {
                    BatchParticipantsDBO exists = coursesRepo.GetBatchParticipantByUserIdAndBatchId(batchId, userId);
                    if (exists != null)
                    {
                        // The acting user is recorded as the modifier on the record handed to the
                        // delete call.
                        exists.ModifiedBy = moderatorUserId;
                        coursesRepo.DeleteBatchParticipantByIdAndBatchId(exists);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the user as a participant to each listed batch found in the current organisation,
        /// with the acting user as CreatedBy. Ids not found there are skipped.
        /// </summary>
        private void InsertUserIntoBatchesInternal(List<int> batchIds, int userId)
        {
            CoursesRepo coursesRepo = new CoursesRepo(_conn);
            var moderatorUserId = _currentUserDetails.CurentUserId;
            var orgId = _currentUserDetails.OrgId;

            foreach (int batchId in batchIds)
            {
                CourseBatchesDBO batch = coursesRepo.GetBatchByIdAndOrgId(batchId, orgId);
                if (batch != null)
                {
                    BatchParticipantsDBO participant = new BatchParticipantsDBO
                    {
                        BatchId = (int)batch.Id,
                        UserId = userId,
                        CreatedBy = moderatorUserId
                    };

                    // The repository returns the new participant id.
                    participant.Id = coursesRepo.AddBatchParticipant(participant);
                }
            }
        }

    }
}
