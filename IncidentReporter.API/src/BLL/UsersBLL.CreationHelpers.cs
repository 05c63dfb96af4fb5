/*
 * Holds the helpers that turn an AddAllUserTypeRequest into stored user data: the user row, login
 * record, role mappings, company link, organisation and division mappings and course batch
 * participation. It also holds the checks on identifiers and passwords that run before those
 * writes. All of them read and write through the shared _repo and _conn, and scope their work to
 * _currentUserDetails.OrgId. UpdateDomainUser overwrites that org id before delegating, so every
 * helper then acts on the target organisation. UpdateAppUser stands on its own: it validates and
 * checks mobile uniqueness, then opens the connection and a transaction. It then updates the user
 * and organisation rows, reconciles incident sites and commits, rolling back on any exception and
 * closing the connection in its finally block.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        #region Private Methods

        /// <summary>
        /// When user id =0 .It creates new user.
        /// If the user id is passed, then it updates.
        /// </summary>
        private UserDBO CreateOrUpdateUser(AddAllUserTypeRequest regRequest, int userId, int countryId, int whatsAppCountryId, bool loginUsingEmail, bool loginUsingUid)
        {
            // A userId of 0 selects the insert branch; any other value is treated as the id of a
            // stored user whose row is loaded and overwritten.
            if (userId == 0)
            {
                // On insert, blank or whitespace optional strings are stored as null rather than
                // empty. Email and UserUid are kept only when the caller says the user logs in
                // with them, so loginUsingEmail false gives a null Email even if the request
                // carries one. FirstName, LastName, FatherName, Address and DateOfJoining are
                // copied as they are.
                UserDBO user = new UserDBO()
                {
                    FirstName = regRequest.FirstName,
                    LastName = regRequest.LastName,
                    FatherName = regRequest.FatherName,
                    CountryId = countryId,
                    WhatsAppNumber = string.IsNullOrWhiteSpace(regRequest.WhatsAppNumber) ? null : regRequest.WhatsAppNumber,
                    WhatsAppCountryCode = string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode) ? null : regRequest.WhatsAppCountryCode,
                    WhatsAppCountryId = whatsAppCountryId,
                    CountryCode = string.IsNullOrWhiteSpace(regRequest.CountryCode) ? null : regRequest.CountryCode,
                    MobileNumber = string.IsNullOrWhiteSpace(regRequest.MobileNumber) ? null : regRequest.MobileNumber,
                    Email = loginUsingEmail ? regRequest.Email : null,
                    UserUid = loginUsingUid ? regRequest.UserUid : null,
                    Address = regRequest.Address,
                    EmergencyContactName = string.IsNullOrWhiteSpace(regRequest.EmergencyContactName) ? null : regRequest.EmergencyContactName,
                    EmergencyContactNumber = string.IsNullOrWhiteSpace(regRequest.EmergencyContactNumber) ? null : regRequest.EmergencyContactNumber,
                    EmployeeNumber = string.IsNullOrWhiteSpace(regRequest.EmployeeNumber) ? null : regRequest.EmployeeNumber,
                    ReportingManager = string.IsNullOrWhiteSpace(regRequest.ReportingManager) ? null : regRequest.ReportingManager,
                    DateOfBirth = string.IsNullOrWhiteSpace(regRequest.DateOfBirth) ? null : regRequest.DateOfBirth,
                    DateOfJoining = regRequest.DateOfJoining,
                    Gender = string.IsNullOrWhiteSpace(regRequest.Gender) ? null : regRequest.Gender,
                    DesignationId = regRequest?.DesignationId                    
                };
                // The repository returns the new row id, which is written onto the returned object
                // so callers can use user.Id.Value for the later role, company and organisation
                // writes.
                user.Id = _repo.InsertAllUserType(user);
                userId = user.Id.Value;
                return user;
            }
            // The stored row is loaded first so that blank request fields can fall back to what is
            // already saved.
            UserDBO existingUser = _repo.GetUserById(userId);
            // A blank request value keeps the stored value for names, WhatsApp fields, address,
            // country code, mobile, email, uid, emergency contact name and gender. A blank value
            // gives null for emergency contact number, employee number, reporting manager and date
            // of birth. For example, an empty Email with a stored "a@x" keeps "a@x". Unlike the
            // insert path, Email and UserUid are not gated by the login flags here.
            UserDBO user2 = new UserDBO()
            {
                FirstName = (string.IsNullOrWhiteSpace(regRequest.FirstName) ? existingUser.FirstName : regRequest.FirstName),
                LastName = (string.IsNullOrWhiteSpace(regRequest.LastName) ? existingUser.LastName : regRequest.LastName),
                FatherName = (string.IsNullOrWhiteSpace(regRequest.FatherName) ? existingUser.FatherName : regRequest.FatherName),
                CountryId = countryId,
                WhatsAppNumber = (string.IsNullOrWhiteSpace(regRequest.WhatsAppNumber) ? existingUser.WhatsAppNumber : regRequest.WhatsAppNumber),
                WhatsAppCountryCode = (string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode) ? existingUser.WhatsAppCountryCode : regRequest.WhatsAppCountryCode),
                WhatsAppCountryId = whatsAppCountryId,
                Address = (string.IsNullOrWhiteSpace(regRequest.Address) ? existingUser.Address : regRequest.Address),
                CountryCode = (string.IsNullOrWhiteSpace(regRequest.CountryCode) ? existingUser.CountryCode : regRequest.CountryCode),
                MobileNumber = (string.IsNullOrWhiteSpace(regRequest.MobileNumber) ? existingUser.MobileNumber : regRequest.MobileNumber),
                Email = (string.IsNullOrWhiteSpace(regRequest.Email) ? existingUser.Email : regRequest.Email),
                UserUid = (string.IsNullOrWhiteSpace(regRequest.UserUid) ? existingUser.UserUid : regRequest.UserUid),
                Id = userId,
                EmergencyContactName = string.IsNullOrWhiteSpace(regRequest.EmergencyContactName) ? existingUser.EmergencyContactName : regRequest.EmergencyContactName,
                EmergencyContactNumber = string.IsNullOrWhiteSpace(regRequest.EmergencyContactNumber) ? null : regRequest.EmergencyContactNumber,
                EmployeeNumber = string.IsNullOrWhiteSpace(regRequest.EmployeeNumber) ? null : regRequest.EmployeeNumber,
                ReportingManager = string.IsNullOrWhiteSpace(regRequest.ReportingManager) ? null : regRequest.ReportingManager,
                DateOfBirth = string.IsNullOrWhiteSpace(regRequest.DateOfBirth) ? null : regRequest.DateOfBirth,
                DateOfJoining = regRequest.DateOfJoining,
                Gender = string.IsNullOrWhiteSpace(regRequest.Gender) ? existingUser.Gender : regRequest.Gender,
                DesignationId = regRequest?.DesignationId
            };
            // The merged object is written back as a whole and returned as built; it is not
            // reloaded from the database.
            _repo.UpdateAllUserTypeDetails(user2);
            return user2;
        }



        /// <summary>
        /// Validates if the mobile number or userUid is already in use in the given organisation.
        /// Returns false if either is already taken, true if both are available.
        /// </summary>
        private bool ValidateUserIdentifiersForOrganisation(AddAllUserTypeRequest regRequest, int orgId, int countryId, int? excludedUserId, BaseResponse response)
        {
            // The uid check runs first and even when UserUid is blank, so when both uid and mobile
            // clash only the uid error is reported.
            if (_repo.IsUserUidInUseForOrganisation(orgId, regRequest.UserUid, excludedUserId))
            {
                response.ErrorCode = ErrorCode.UserUidAlreadyExists;
                response.Message = "The entered unique user id is already in use in this organisation.";
                response.Status = ResponseStatus.Fail;
                return false;
            }

            // The mobile number is checked only when one was supplied, and the lookup is given
            // countryId as well as the number.
            if (!string.IsNullOrWhiteSpace(regRequest.MobileNumber) && _repo.IsMobileNumberInUseForOrganisation(orgId, regRequest.MobileNumber, countryId, excludedUserId))
            {
                response.ErrorCode = ErrorCode.MobileNumberInUseForOrganisation;
                response.Message = "The entered mobile number is already in use in this organisation.";
                response.Status = ResponseStatus.Fail;
                return false;
            }

            // Success is written onto the shared response. ValidateDomainUserPassword, by
            // contrast, leaves Status untouched when it passes.
            response.Status = ResponseStatus.Success;
            return true;
        }

        /// <summary>
        /// Validates that a password is provided and meets the organisation's password policy when AutoCreatePassword is false.
        /// Returns false and fills the response if validation fails; returns true if validation is not required or passes.
        /// </summary>
        private bool ValidateDomainUserPassword(AddAllUserTypeRequest regRequest, BaseResponse response)
        {
            // Only an explicit false triggers the checks; null or true returns true at once,
            // because then a password is generated instead of entered.
            if (!regRequest.AutoCreatePassword.HasValue || regRequest.AutoCreatePassword.Value != false)
                return true;

            if (string.IsNullOrWhiteSpace(regRequest.Password))
            {
                response.ErrorCode = ErrorCode.PasswordRequired;
                response.Message = "Please enter a password or enable auto-create password.";
                response.Status = ResponseStatus.Fail;
                return false;
            }

            // Settings are read for _currentUserDetails.OrgId, which UpdateDomainUser sets to the
            // target org beforehand. Missing settings pass a null pattern on to
            // PasswordHelper.IsPasswordValid.
            OrganisationSettings orgSettings = _repo.GetOrganisationSettingsByOrgId(_currentUserDetails.OrgId);
            if (!PasswordHelper.IsPasswordValid(regRequest.Password, orgSettings?.AdditionalSettings?.PortalPasswordRegExp))
            {
                response.ErrorCode = ErrorCode.InvalidPasswordFormat;
                response.Message = "The entered password does not meet the organisation's password policy.";
                response.Status = ResponseStatus.Fail;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Syncs UserMimetoRole records for a user — inserts new role assignments, deletes removed ones,
        /// and triggers TNI participation updates for any role changes.
        /// </summary>
        private void UpdateMimetoRoleDetails(UserDBO user, AddAllUserTypeRequest regRequest)
        {
            // The user's current role mappings in this organisation form the baseline for the diff
            // against the request.
            List<UserMimetoRoleDBO> existingMimetoRoles = _repo.GetUserMimetoRoleByUserIdOrgId(user.Id.Value, _currentUserDetails.OrgId);

            List<UserMimetoRoleDBO> lstUserMimetoRoleToInsert = new List<UserMimetoRoleDBO>();
            List<int> lstIds = new List<int>();
            // Request ids not yet stored are queued for insert, and ids already stored are
            // skipped. A role id listed twice in the request and not stored would be queued twice.
            foreach (int mimetoRoleId in regRequest.MimetoRoleId)
            {
                UserMimetoRoleDBO duplicate = existingMimetoRoles.FirstOrDefault((UserMimetoRoleDBO x) => x.MimetoRoleId == mimetoRoleId);
                if (duplicate == null)
                {
                    lstUserMimetoRoleToInsert.Add(new UserMimetoRoleDBO
                    {
                        UserId = user.Id,
                        MimetoRoleId = mimetoRoleId,
                        OrgId = _currentUserDetails.OrgId
                    });
                }
            }

            // The batch insert is skipped when nothing is new.
            if (lstUserMimetoRoleToInsert.Any())
            {
                _repo.BatchInsertUserMimetoRoles(lstUserMimetoRoleToInsert);
            }

            List<int> lstRemovedMimetoRoleIds = new List<int>();
            foreach (UserMimetoRoleDBO item in existingMimetoRoles)
            {
                // Any stored role missing from the request is removed, so an empty MimetoRoleId list
                // clears every role the user has in this organisation.
                if (!regRequest.MimetoRoleId.Contains(item.MimetoRoleId.Value))
                {
                    // Row ids are collected for deletion, while the matching role ids are
                    // collected separately for the TNI participation update. For example, stored
                    // {3,5} and request {5,7} delete the row holding role 3.
                    lstIds.Add(item.Id.Value);
                    lstRemovedMimetoRoleIds.Add(item.MimetoRoleId.Value);
                }
            }

            if (lstIds.Any())
            {
                _repo.BatchDeleteUserMimetoRoles(lstIds);
            }

            // The user object is given the full requested role list, not just the changes, so the
            // caller sees the final set.
            user.MimetoRoleId = regRequest.MimetoRoleId;
            // Only changed role ids are passed on. With stored {3,5} and request {5,7}, added is
            // [7] and removed is [3], and role 5 triggers nothing.
            UpdateUserParticipationInTniBatch(user.Id.Value, lstUserMimetoRoleToInsert.Select((UserMimetoRoleDBO role) => role.MimetoRoleId.Value).ToList(), lstRemovedMimetoRoleIds);
        }

        /// <summary>
        /// Inserts or updates the PTW company record for the user.
        /// </summary>
        private void UpdateCompanyDetails(int userId, int orgId, AddAllUserTypeRequest regRequest, UserDBO user)
        {
            // One company record is read per user and organisation to decide between insert,
            // update or no write.
            PTWUserCompanyDBO companyRecord = _repo.GetUserCompanyRecordBy(userId, orgId);
            if (companyRecord == null)
            {
                // This needs regRequest.CompanyId to be set; a null CompanyId makes .Value throw
                // InvalidOperationException.
                _repo.InsertCompanyRecord(userId, orgId, regRequest.CompanyId.Value);
            }
            else if (companyRecord != null && companyRecord.CompanyId != regRequest.CompanyId)
            {
                // The update runs only when the requested company differs from the stored one, so
                // an unchanged company causes no write.
                _repo.UpdateCompanyRecord(user.Id, orgId, regRequest.CompanyId);
            }
            // The in-memory user always takes the requested company, whichever branch ran.
            user.CompanyId = regRequest.CompanyId;
        }

        /// <summary>
        /// Builds a new UserLoginDBO for the user, using the entered password when AutoCreatePassword
        /// is disabled for an organisation, otherwise a generated one.
        /// </summary>
        private UserLoginDBO CreateUserLogin(UserLoginInfoDto loginDto, AddAllUserTypeRequest regRequest, out string originalPassword, string regex)
        {
            originalPassword = string.Empty;
            var user = new UserLoginDBO
            {
                UserId = loginDto.UserId,
                OrganisationId = loginDto.OrganisationId,
                Email = null,
                UserUid = loginDto.LoginUsingUid ? regRequest.UserUid : null,
                AppPassword = string.IsNullOrWhiteSpace(regRequest.AppPassword) ? null : regRequest.AppPassword
            };
            // Email comes from loginDto.User rather than the request, and only when the user logs
            // in by email.
            user.Email = loginDto.LoginUsingEmail ? loginDto.User.Email : null;
            // The entered password is used only when an organisation is set and AutoCreatePassword
            // is explicitly false. Otherwise a password is generated from the regex when one is
            // given, or a random one when it is not. For example, a null OrganisationId with
            // AutoCreatePassword false still gets a generated password.
            user.Password = (loginDto.OrganisationId.HasValue && regRequest.AutoCreatePassword == false)
                ? regRequest.Password
                : (!string.IsNullOrWhiteSpace(regex)
                    ? PasswordHelper.GeneratePasswordFromRegex(regex)
                    : PasswordHelper.GenerateRandomPassword());

            // AppPassword is then set to the same value as Password, replacing the value taken
            // from the request above.
            user.AppPassword = user.Password;
            // The chosen plain password is handed back through the out parameter after the login
            // object is built.
            originalPassword = user.Password;
            return user;
        }

        /// <summary>
        /// Updates the existing UserLoginDBO record if any login field has changed
        /// </summary>
        private UserLoginDBO UpdateUserLoginIfRequired(UserLoginInfoDto loginDto, AddAllUserTypeRequest regRequest, out string originalPassword, UserLoginDBO existingUserLoginRecord, OrganisationSettings orgSettings)
        {
            // This stays empty unless the portal branch below picks a password.
            originalPassword = string.Empty;
            // The record changed in place is loginDto.ExistingUserLoginRecord; the
            // existingUserLoginRecord parameter is read only for its stored Password.
            var user = loginDto.ExistingUserLoginRecord;
            // True means an entered password should be applied, using the same rule
            // CreateUserLogin uses to prefer the entered password.
            bool userPasswordChanged = loginDto.OrganisationId.HasValue && regRequest.AutoCreatePassword == false;
            bool appPasswordEnabled = !string.IsNullOrWhiteSpace(regRequest.AppPassword);

            // A write happens only when uid or email differ from the user, a password was entered,
            // or an app password was given; otherwise the record is returned unchanged and nothing
            // is saved.
            if (user.UserUid != loginDto.User.UserUid || user.Email != loginDto.User.Email || userPasswordChanged || appPasswordEnabled)
            {
                user.UserId = loginDto.UserId;
                user.OrganisationId = loginDto.OrganisationId;
                user.Email = loginDto.User.Email;
                user.UserUid = loginDto.LoginUsingUid ? regRequest.UserUid : null;
                user.AppPassword = string.IsNullOrWhiteSpace(regRequest.AppPassword) ? null : regRequest.AppPassword;
                // Only portal users have email gated by login mode and a password chosen; for
                // other users Password keeps whatever the loaded record holds.
                if (loginDto.IsPortalUser)
                {
                    user.Email = loginDto.LoginUsingEmail ? loginDto.User.Email : null;
                    // Password order is: entered password, then the stored password, then one
                    // generated from the settings regex when nothing is stored. Inside this branch
                    // IsPortalUser is true, so the portal pattern is the one passed.
                    user.Password = (userPasswordChanged ? regRequest.Password
                                                         : (string.IsNullOrWhiteSpace(existingUserLoginRecord.Password)
                                                             ? PasswordHelper.GeneratePasswordFromRegex(loginDto.IsPortalUser ? orgSettings?.AdditionalSettings?.PortalPasswordRegExp : orgSettings?.AdditionalSettings?.AppPasswordRegExp)
                                                             : existingUserLoginRecord.Password));
                    // This can be the stored password, not only a new one, whenever the password
                    // was kept.
                    originalPassword = user.Password;
                }

                _repo.UpdateUserLoginDetailsAndConditionallyUpdatePassword(user);
            }
            return user;
        }

        /// <summary>
        /// Inserts the organisation-to-user mapping(UserOrg) and, for divisional roles,
        /// also updates the division-user mapping (UserDivisionDBO).
        /// </summary>
        private void UpdateUserOrganisationAndDivisions(UserOrgDivisionDto orgDivisionDto, AddAllUserTypeRequest regRequest)
        {
            // One UserOrganisation row is inserted per role in RoleIds, so a user with several
            // roles gets several rows in the same organisation.
            foreach (var roleId in regRequest.RoleIds)
            {
                // Only Admin rows are portal rows linked to a login, and the existing login's id
                // is preferred over the newly created one. Every other role gets IsPortalUser
                // false and no login id.
                UserOrganisationDBO userOrg = new UserOrganisationDBO
                {
                    OrganisationId = _currentUserDetails.OrgId,
                    UserId = orgDivisionDto.User.Id,
                    VerificationStatus = VerificationStatus.Approved,
                    IsPortalUser = roleId != (int)Role.Admin ? false : true,
                    UserLoginId = roleId != (int)Role.Admin ? null : (orgDivisionDto.ExistingUserLogin != null ? orgDivisionDto.ExistingUserLogin.Id : orgDivisionDto.UserLogin.Id),
                    Role = (Role)roleId,
                    IsActive = regRequest.IsActive,
                    IsSelectAll = regRequest.IsSelectAll,
                    IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                    ShowAllIncidents = regRequest.ShowAllIncidents,
                    ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications,
                    AdditionalQualifications = string.IsNullOrWhiteSpace(regRequest.AdditionalQualifications) ? null : regRequest.AdditionalQualifications.Trim(),
                    SeeAllPtws = regRequest.SeeAllPtws,
                    SeeAllInspections = regRequest.SeeAllInspections,
                    ExemptFromGeofencing = regRequest.ExemptFromGeofencing,
                    SendNotificationsOnCheckedOut = regRequest.SendNotificationsOnCheckedOut,
                    UserType = regRequest.UserType == null ? null : regRequest.UserType,
                    ContractStartedOn = regRequest.ContractStartedOn == null ? null : regRequest.ContractStartedOn,
                    ContractEndsOn = regRequest.ContractEndsOn == null ? null : regRequest.ContractEndsOn,
                    UserCreationSource = UserCreationSource.Portal

                };

                userOrg.Id = _repo.InsertUserOrganisation(userOrg);
                // Division links are written only for non-Admin roles.
                if (roleId != (int)Role.Admin)
                {
                    List<UserDivisionDBO> lstDivision = new List<UserDivisionDBO>();
                    if (orgDivisionDto.ResponsibleDivisions.Count > 0)
                    {
                        for (int i = 0; i < orgDivisionDto.ResponsibleDivisions.Count; ++i)
                        {
                            // Divisions are matched by their Role against the current roleId, and
                            // UserId is stamped onto the caller's own list items, so the dto is
                            // changed as a side effect.
                            if (roleId == orgDivisionDto.ResponsibleDivisions[i].Role)
                            {
                                orgDivisionDto.ResponsibleDivisions[i].UserId = orgDivisionDto.UserId;
                                lstDivision.Add(orgDivisionDto.ResponsibleDivisions[i]);
                            }
                        }
                        if (lstDivision.Count > 0)
                        {
                            // The divisions repository is built on the same _conn the rest of this
                            // class uses.
                            DivisionsRepo repo = new DivisionsRepo(_conn);
                            repo.CreateDivisionUsers(lstDivision);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds a user to the given list of course batch IDs as a participant.
        /// Silently skips any batch ID that does not exist in this org.
        /// </summary>
        private void AddUserToBatchParticipants(List<int> batchIds, int userId)
        {
            // The courses repository is built on the shared connection; the current user id is
            // recorded as CreatedBy on each participant row.
            CoursesRepo coursesRepo = new CoursesRepo(_conn);
            int curerntUserId = _currentUserDetails.CurentUserId;
            int orgId = _currentUserDetails.OrgId;

            foreach (int batchId in batchIds)
            {
                // The batch lookup is scoped to the current organisation, so an id from another
                // org returns null and is skipped rather than failing.
                CourseBatchesDBO batch = coursesRepo.GetBatchByIdAndOrgId(batchId, orgId);
                if (batch == null)
                {
                    continue;
                }
                BatchParticipantsDBO participant = new BatchParticipantsDBO()
                {
                    BatchId = batch.Id.Value,
                    UserId = userId,
                    CreatedBy = curerntUserId
                };
                // One participant row is added per batch found; no check for an existing
                // participant happens here.
                participant.Id = coursesRepo.AddBatchParticipant(participant);
            }
        }
        #endregion
        /// <summary>
        /// Errors are reported only through response.Data as an error object; Status and ErrorCode
        /// are left as the caller set them. countryId stays 0 when CountryCode is blank.
        /// </summary>
        private bool AppUserValidateRequest(AddUserRequest request, BaseResponse response, out int countryId)
        {
            countryId = 0;
            if (string.IsNullOrWhiteSpace(request.DisplayName))
            {
                response.Data = new { error = "DisplayName is required." };
                return false;
            }
            if (!string.IsNullOrWhiteSpace((request.CountryCode)))
            {
                // A returned 0 is taken to mean the country code is unknown.
                countryId = _repo.GetCountryIdByCountryCode((request.CountryCode));
                if (countryId == 0)
                {
                    response.Data = new { error = "Please Enter Valid Country Code." };
                    return false;
                }
            }

            return true;
        }
        public BaseResponse UpdateAppUser(AddUserRequest regRequest, int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                int countryId = 0;
                UserDBO user = null;

                // A validation failure is answered with HTTP 400.
                if (!AppUserValidateRequest(regRequest, response, out countryId))
                {
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                else
                {
                    // The country id is looked up again and stored on the request, where the
                    // uniqueness check below reads it; a 0 result is rejected with 400.
                    regRequest.CountryId = _repo.GetCountryIdByCountryCode((regRequest.CountryCode));
                    if (regRequest.CountryId == 0)
                    {
                        response.Data = new { error = "Please Enter Valid Country Code." };
                        response.Status = ResponseStatus.Fail;
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                }
                // A true result is treated as the number being taken by another user; null or
                // false lets the update go on.
                bool? isUnique = _repo.CheckIfMobileNumberIsUnique(userId, regRequest.MobileNumber, regRequest.CountryId);

                if (isUnique.HasValue && isUnique.Value)
                {
                    response.ErrorCode = ErrorCode.MobileNumberAlreadyExists;
                    response.Message = "The phone number is already in use by another user.";
                    _logger.Error("The phone number is already in use by another user.");
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // Each id from IncidentSitesArray is wrapped and appended to IncidentSites, so
                // both lists must be non-null and any entries already in IncidentSites are kept.
                regRequest.IncidentSitesArray.ForEach(req => regRequest.IncidentSites.Add(new IncidentSitesDBO
                {
                    Id = req.Value
                }));

                // The connection opens only after validation, and the finally block closes it on
                // every path, including the early returns.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                UserLoginDBO userLogin = new UserLoginDBO();
                // A userId of 0 is answered with 404 since there is no stored app user to update.
                if (userId == 0)
                {
                    response.Data = new { error = "AppUser does not exist." };
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // DisplayName fills both FirstName and DisplayName; countryId comes from the
                // validation step.
                user = new UserDBO()
                {
                    FirstName = regRequest.DisplayName,
                    DisplayName = regRequest.DisplayName,
                    CountryId = countryId,
                    MobileNumber = regRequest.MobileNumber,
                    CountryCode = regRequest.CountryCode,
                    Email = regRequest.Email,
                    Address = regRequest.Address,
                    Pincode = regRequest.Pincode,
                    Country = regRequest.Country,
                    City = regRequest.City,
                    Id = userId
                };
                _repo.UpdateUserDetailsAfterRegistration(user);
                if (user.Id != 0)
                {
                    UserOrganisationDBO userOrgInsert = new UserOrganisationDBO()
                    {
                        OrganisationId = _currentUserDetails.OrgId,
                        UserId = user.Id,
                        Status = RecordStatus.Active,
                        IsSelectAll = regRequest.IsSelectAll,
                        IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                    };
                    // This marks the user's row in the current organisation Active and applies the
                    // select-all flags.
                    userOrgInsert.Id = _repo.UpdateUserOrganisationStatus(userOrgInsert);
                }
                user.Id = userId;
                // When the user has no mapping in this organisation yet, a non-portal AppUser
                // mapping is inserted.
                UserOrganisationDBO userOrg = _repo.GetUserOrganisation(user.Id.Value, _currentUserDetails.OrgId);
                if (userOrg == null)
                {
                    userOrg = new UserOrganisationDBO()
                    {
                        OrganisationId = _currentUserDetails.OrgId,
                        UserId = user.Id,
                        VerificationStatus = VerificationStatus.Approved,
                        IsPortalUser = false,
                        Role = Role.AppUser,
                        IsSelectAll = regRequest.IsSelectAll,
                        IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                    };
                    userOrg.Id = _repo.InsertUserOrganisation(userOrg);
                }
                // Sites are reconciled in both directions. Stored ids missing from the request are
                // collected for deletion, and request ids not stored are inserted. Despite its
                // name, isUnSelected becomes true when the stored site is still requested. For
                // example, stored {1,2} and request {2,4} delete 1 and insert 4.
                List<int> storedSitesId = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, userId);
                List<int> unSelectedSites = new List<int>();
                if (storedSitesId != null)
                {
                    foreach (int existingSite in storedSitesId)
                    {
                        bool isUnSelected = false;
                        foreach (IncidentSitesDBO incidentSites in regRequest.IncidentSites)
                        {
                            if (existingSite == incidentSites.Id)
                            {
                                isUnSelected = true;
                                break;
                            }
                        }
                        if (!isUnSelected)
                        {
                            unSelectedSites.Add(existingSite);
                        }
                    }
                }
                if (regRequest.IncidentSites != null)
                {
                    foreach (IncidentSitesDBO incidentSites in regRequest.IncidentSites)
                    {
                        bool isInserted = false;
                        foreach (int existingSite in storedSitesId)
                        {
                            if (existingSite == incidentSites.Id)
                            {
                                isInserted = true;
                                break;
                            }
                        }

                        if (!isInserted)
                        {
                            // An existing site row for this user and location is checked once more
                            // before inserting, so no duplicate row is written.
                            var site = _repo.GetIncidentSiteByUserIdAndLocationId(userId, incidentSites.Id);
                            if (site == null)
                            {
                                _repo.InsertIncidentSites(incidentSites.Id, userId);
                            }
                        }
                    }
                }
                if (unSelectedSites.Count > 0)
                {
                    // Removed sites are deleted in one call, only when there is at least one.
                    _repo.DeleteIncidentSitesByLocationIds(unSelectedSites, userId);
                }
                // The commit comes only after every write above; an exception at any earlier point
                // reaches the rollback below.
                transaction.Commit();
                response.Data = new BaseResponseData
                {
                    User = user
                };
                response.Status = ResponseStatus.Success;

            }
            catch (Exception e)
            {
                // The transaction is null when the failure came before it was begun, so there is
                // nothing to roll back then.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                // The client gets only a generic message, while the exception is logged under the
                // method name.
                LogError(e, null, "UpdateAppUser");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// creates or updates an all user types
        /// returns API response
        /// </summary>
        /// <param name="regRequest">
        /// User object
        /// </param>
        /// <returns>API response</returns>
        public async Task<BaseResponse> UpdateAllUserTypes(AddAllUserTypeRequest regRequest, int userId)
        {
            // The general path passes useDomainUserFlow false and does not change the current
            // organisation.
            return await UpdateAllUserTypesInternal(regRequest, userId, useDomainUserFlow: false);
        }

        /// <summary>
        /// Updates an existing domain user's details from a portal request.
        /// arg isDomainUser, if this is being used for DomainUsers.
        /// _currentUserDetails.OrgId is set to the target orgId
        /// </summary>
        public async Task<BaseResponse> UpdateDomainUser(int orgId, AddAllUserTypeRequest regRequest, int userId)
        {
            // This overwrites the shared _currentUserDetails, so the helpers above, which read
            // OrgId, act on the target organisation for the rest of this instance's use.
            _currentUserDetails.OrgId = orgId;
            return await UpdateAllUserTypesInternal(regRequest, userId, useDomainUserFlow: true);
        }
    }
}
