/*
 * Updates an existing user and everything linked to them in one organisation: profile, login
 * record, roles, divisions, sites, batches, reporting managers, departments, asset types and
 * module links. The request is first checked and normalised, with no transaction open. It then
 * takes one of two paths inside a database transaction on the shared connection. One path merges
 * the request with the stored data; the other replaces the stored data with the request and also
 * records an audit entry. The connection is closed on every path, and a transaction still open
 * after an exception is rolled back.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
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
        /// <summary>
        /// Checks the request, then applies it to userId inside one transaction. useDomainUserFlow
        /// scopes the login lookup to the current organisation and picks the domain-user update
        /// event. Returns the response object with Success, Fail or Error; any exception ends with
        /// a generic Error message.
        /// </summary>
        private async Task<BaseResponse> UpdateAllUserTypesInternal(AddAllUserTypeRequest regRequest, int userId, bool useDomainUserFlow)
        {
            // The starting Fail status is only a default. The out parameter of ValidateUserUpdate
            // below replaces this object, so every later status or message change is made on the
            // object that validation returned.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until a branch begins a transaction, so the catch block only rolls back
            // when one is open.
            MySqlTransaction transaction = null;
            try
            {
                // These are set by CreateNewUserLogin or UpdateExistingUserLogin. They decide
                // which password goes into the update event and, in the replace branch, which
                // password is returned on the user.
                string originalPassword = string.Empty;
                string originalAppPassword = string.Empty;
                bool loginUsingUid = !string.IsNullOrWhiteSpace(regRequest.UserUid);
                bool loginUsingEmail = !string.IsNullOrWhiteSpace(regRequest.Email);
                // Role membership is read only from the request's RoleIds. In the merge branch the
                // roles the user already holds do not change these two flags.
                bool isPortalUser = regRequest.RoleIds.Contains((int)Role.Admin);
                bool isAppUser = regRequest.RoleIds.Contains((int)Role.FieldStaff);

                // The state taken before any change. Only the replace branch uses it, as the
                // "before" side of the audit entry.
                var existingUserAuditLog = await GetUserDetails(userId, _currentUserDetails.OrgId).ConfigureAwait(false);
                // Looks up the user's organisation record for role id 2. It is used only as input
                // to ValidateUserUpdate.
                var currentUserOrgDetails = _repo.GetUserOrganisationByRoleId(userId, _currentUserDetails.OrgId, 2);

                // When this fails, the response that validation filled in is returned as is and
                // nothing is written.
                if (!ValidateUserUpdate(regRequest, userId, loginUsingUid, isPortalUser, isAppUser, currentUserOrgDetails, useDomainUserFlow, out response))
                {
                    return response;
                }

                if (!string.IsNullOrWhiteSpace(regRequest.FirstName) && !string.IsNullOrWhiteSpace(regRequest.LastName))
                {
                    // The check runs only when both names are given. A false result is treated as
                    // a clash with another user of the same first and last name in the company.
                    bool doesEmployeeExist = await ValidateDuplicateFirstNameAndLastNames(regRequest.FirstName, regRequest.LastName, userId, regRequest.CompanyId);
                    if (!doesEmployeeExist)
                    {
                        response.Data = new { Error = "A user with the same first name and last name already exists." };
                        return response;
                    }
                }

                // A missing country code is filled in from the country id. An id of 0 means no
                // country, so no lookup happens.
                if (regRequest.CountryId != 0 && string.IsNullOrWhiteSpace(regRequest.CountryCode))
                {
                    regRequest.CountryCode = _repo.GetCountryCodeByCountryId(regRequest.CountryId);
                }

                // The WhatsApp code is filled in from its id in the same way. The next step then
                // derives the id back from the code, so a code given in the request wins over a
                // different id. For example, code present and id 0 gives an id looked up from the
                // code.
                if (regRequest.WhatsAppCountryId != 0 && string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode))
                {
                    regRequest.WhatsAppCountryCode = _repo.GetCountryCodeByCountryId(regRequest.WhatsAppCountryId);
                }

                if (!string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode))
                {
                    regRequest.WhatsAppCountryId = _repo.GetCountryIdByCountryCode(regRequest.WhatsAppCountryCode);
                }

                // The order is checked only when both dates are present. If either is null, the
                // dates are accepted.
                if (regRequest.ContractStartedOn != null && regRequest.ContractEndsOn != null && regRequest.ContractStartedOn > regRequest.ContractEndsOn)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "The contract's start date cannot be later than its end date.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // Only an Error status from the flag check stops the update; any other status lets
                // it continue.
                var notificationValidationResponse = ValidateNotificationFlags(regRequest);
                if (notificationValidationResponse.Status == ResponseStatus.Error)
                {
                    response.Status = notificationValidationResponse.Status;
                    response.Message = notificationValidationResponse.Message;
                    return response;
                }

                // A false result stops the update before anything is written.
                bool areMultipleReportingManagersAllowed = await ValidateMultipleReportingManagersAllowed(_currentUserDetails.OrgId, regRequest);
                if (!areMultipleReportingManagersAllowed)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Multiple Reporting Managers are not allowed.";
                    return response;
                }

                // Only true takes this merge branch, where stored roles, sites and divisions are
                // combined with the request. Every other value takes the replace branch below.
                if (regRequest.ModifyExistingUser == true)
                {
                    // Writes begin here. The finally block closes the connection on every path
                    // out, including the early returns inside this branch.
                    _conn.Open();
                    transaction = _conn.BeginTransaction();
                    // The stored email is read before UpdateUserDetails runs, so it can be
                    // compared with the login record's email to detect a changed address.
                    UserLoginDBO userLogin = new UserLoginDBO { Email = _repo.GetEmailbyUserId(userId) };

                    // The user id is checked only after the transaction has started. The return
                    // leaves without a commit and sets NotFound.
                    if (userId == 0)
                    {
                        response.Data = new { Error = "User does not exist." };
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }

                    // Photos and attachments are deleted only when the request lists ids; a null
                    // or empty list deletes nothing.
                    if (regRequest.DeleteUserPhotosIds != null && regRequest.DeleteUserPhotosIds.Any())
                    {
                        _repo.DeleteUserPhotosByIds(regRequest.DeleteUserPhotosIds);
                    }

                    if (regRequest.DeleteUserAttachmentsIds != null && regRequest.DeleteUserAttachmentsIds.Any())
                    {
                        _repo.DeleteUserAttachmentsByIds(regRequest.DeleteUserAttachmentsIds);
                    }

                    UserDBO user = _repo.GetUserById(userId);

                    // Applies the request's profile fields to the loaded user, which is also the
                    // object returned in the response.
                    UpdateUserDetails(user, regRequest, userId, loginUsingUid, loginUsingEmail, useDomainUserFlow);

                    if (regRequest.UserType == UserType.Visitor)
                    {
                        // On failure ValidateAndProcessVisitor has already written the error into
                        // response, and the branch returns before the commit.
                        if (!ValidateAndProcessVisitor(regRequest, response))
                        {
                            return response;
                        }
                        var visitorInfo = _visitorsRepo.GetVisitorByUserIdAndOrgId(userId, _currentUserDetails.OrgId);
                        var visitor = new UserOrganisationVisitorDBO
                        {
                            UserId = userId,
                            OrganisationId = _currentUserDetails.OrgId,
                            PersonToVisitUserId = regRequest.VisitorDetails.PersonToVisitUserId,
                            PurposeOfVisit = regRequest.VisitorDetails.PurposeOfVisit,
                            VisitorEntryTime = regRequest.VisitorDetails.VisitorEntryTime,
                            VisitorExpectedExitTime = regRequest.VisitorDetails.VisitorExpectedExitTime,
                            VisitorActualExitTime = regRequest.VisitorDetails.VisitorActualExitTime,
                            Status = regRequest.VisitorDetails.Status,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = _currentUserDetails.CurentUserId
                        };

                        // Acts as an upsert. An existing visitor row keeps its id and gets
                        // modified stamps only; a new row also gets created stamps.
                        if (visitorInfo != null)
                        {
                            visitor.Id = visitorInfo.Id;
                            _visitorsRepo.UpdateVisitor(visitor);
                        }
                        else
                        {
                            visitor.CreatedOn = DateTime.UtcNow;
                            visitor.CreatedBy = _currentUserDetails.CurentUserId;
                            _visitorsRepo.InsertVisitor(visitor);
                        }

                    }

                    // Stored sites come first, so after de-duplication by Id the stored entry
                    // wins. For example, stored {3,5} plus requested {5,8} gives {3,5,8}.
                    user.IncidentSites = _repo.GetIncidentSiteByUserId(userId);
                    regRequest.IncidentSites = new List<IncidentSitesDBO>();
                    if (regRequest.IncidentSitesArray != null && regRequest.IncidentSitesArray.Any())
                    {
                        regRequest.IncidentSitesArray.ForEach(req => regRequest.IncidentSites.Add(new IncidentSitesDBO { Id = req.Value }));
                    };
                    user.IncidentSites = user.IncidentSites.Concat(regRequest.IncidentSites).GroupBy(x => x.Id).Select(g => g.First()).ToList();

                    // Read before any role change, so these are the divisions the user had before
                    // this update.
                    List<UserDivisionDBO> userDivisions = _repo.GetDivisionsByUserId(userId);

                    // Company details change only when the request names a company.
                    if (regRequest.CompanyId != null)
                    {
                        UpdateCompanyDetails(userId, _currentUserDetails.OrgId, regRequest, user);
                    }

                    // A null list leaves job designations alone. A non-null list, even an empty
                    // one, is written and copied onto the returned user.
                    if (regRequest.JobDesignationIds != null)
                    {
                        PtwRepo ptwRepo = new PtwRepo(_conn);
                        _repo.UpdatePermitToWorkRecord(userId, regRequest.JobDesignationIds, _currentUserDetails.OrgId);
                        user.JobDesignationIds = regRequest.JobDesignationIds;
                    }

                    user.ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications;
                    user.SeeAllInspections = regRequest.SeeAllInspections;
                    user.SeeAllPtws = regRequest.SeeAllPtws;
                    user.ShowAllIncidents = regRequest.ShowAllIncidents;

                    List<int> RoleIds = new List<int>() { 1, 2, 3 };
                    List<UserDivisionDBO> divisions = regRequest.ResponsibleDivisionsArray;
                    // The request's divisions come first, so for a repeated (DivisionId, Role)
                    // pair the requested entry is kept and stored-only pairs are added. For
                    // example, requested (2,3) plus stored (2,3),(4,2) gives (2,3),(4,2).
                    divisions = divisions.Concat(userDivisions).GroupBy(x => new { x.DivisionId, x.Role }).Select(g => g.First()).ToList();

                    List<int> arr = await _repo.GetUserRolesByUserIdOrgId(userId, _currentUserDetails.OrgId);
                    List<int> userRoles = arr;
                    // Union makes this branch additive: a stored role left out of the request is
                    // kept, and duplicates collapse.
                    userRoles = userRoles.Union(regRequest.RoleIds).ToList();
                    // A null flag leaves the stored value as it is.
                    if (regRequest.ShowAllIncidents != null)
                    {
                        var isShowAllIncidentsSittingInDb = await _repo.GetShowAllIncidentsFlag(userId, _currentUserDetails.OrgId);
                        if (isShowAllIncidentsSittingInDb != regRequest.ShowAllIncidents) // Do not update if it is same value
                        {
                            _repo.UpdateShowAllIncidentFlag((bool)regRequest.ShowAllIncidents, userId, _currentUserDetails.OrgId);
                        }
                        user.ShowAllIncidents = regRequest.ShowAllIncidents;
                    }
                    // In the domain flow the login lookup is limited to the current organisation;
                    // otherwise null is passed and no organisation filter is given.
                    UserLoginDBO existUserLogin = _repo.GetUserLoginRecordByEmail(userId, useDomainUserFlow ? (int?)_currentUserDetails.OrgId : null);
                    // oldEmail is non-empty only when a login exists and its email differs from
                    // the user's stored email. It is passed into the update event.
                    var oldEmail = existUserLogin != null && existUserLogin.Email != userLogin.Email ? existUserLogin.Email : string.Empty;
                    if (existUserLogin == null)
                    {
                        // No login record yet, so a new one is built. The insert returns its id,
                        // which UpdateAdminRole later receives on this object.
                        userLogin = CreateNewUserLogin(regRequest, userId, loginUsingUid, loginUsingEmail, isPortalUser, useDomainUserFlow, out originalPassword, out originalAppPassword);

                        userLogin.Id = _repo.InsertUserLoginDetails(userLogin);
                    }
                    else
                    {
                        UpdateExistingUserLogin(existUserLogin, regRequest, userId, loginUsingUid, loginUsingEmail, isPortalUser, useDomainUserFlow, out originalPassword, out originalAppPassword);
                    }

                    // All organisation links of the user are removed here, and the role loop below
                    // creates them again. Any role id outside the loop's list is not recreated.
                    _repo.DeleteUserOrganisationByUserIdOrgId((int)user.Id, _currentUserDetails.OrgId);

                    // Only role ids 1, 2 and 3 are applied. For each one the user holds, Admin
                    // goes through the login-based path and the others get the merged divisions.
                    foreach (var roleId in RoleIds)
                    {
                        if (userRoles.Contains(roleId))
                        {
                            if (roleId == (int)Role.Admin)
                            {
                                UpdateAdminRole(user, regRequest, existUserLogin, userLogin, roleId);
                            }
                            else
                            {
                                UpdateNonAdminRole(user, regRequest, roleId, userId, divisions);
                            }
                        }
                    }

                    // Read before the insert, so the returned list is requested roles plus those
                    // already stored.
                    List<int> orgRoles = _repo.GetMimetoRoleIdsByUserIdOrgId(userId, _currentUserDetails.OrgId);

                    if (regRequest.MimetoRoleId != null)
                    {
                        InsertMimetoRolesIfNotExists(userId, regRequest.MimetoRoleId);
                        user.MimetoRoleId = regRequest.MimetoRoleId.Union(orgRoles).ToList();
                    }

                    // Receives the merged site list together with the location ids already stored
                    // for this organisation.
                    List<int> orgLocationIds = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, userId);
                    if (user.IncidentSites != null)
                    {
                        InsertIncidentSitesForUser(user.IncidentSites, orgLocationIds, userId);
                    }

                    // Batch removals run before additions, so a batch id in both lists ends up
                    // added.
                    if (regRequest.DeleteBatchIds != null && regRequest.DeleteBatchIds.Any()) //Delete batchids associated with User(if) using deleteBatchIds 
                    {
                        DeleteUserFromBatchesInternal(regRequest.DeleteBatchIds, userId);
                    }

                    if (regRequest.BatchIds != null && regRequest.BatchIds.Any())
                    {
                        InsertUserIntoBatchesInternal(regRequest.BatchIds, userId);
                    }


                    OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                    OrganisationDBO org = await organisationRepo.GetOrgById(_currentUserDetails.OrgId);

                    // When the user owns the organisation, the organisation's email follows the
                    // user's new email.
                    if (org.OwnerId != null && userId == org.OwnerId)
                    {
                        org.Email = regRequest.Email;
                        organisationRepo.UpdateOrganisationOwnerEmail(org);
                    }

                    // Read back after the writes above, so the event lists the user's current
                    // sites and divisions as comma-separated names, or an empty string when there
                    // are none.
                    List<IncidentSitesDBO> existingIncidentSites = await _repo.GetIncidentSiteByUserIdOrgId(userId, _currentUserDetails.OrgId);
                    List<UserDivisionDBO> existingDivisions = new DivisionsRepo(_conn).GetDistinctUserOrgDivisionsDetails(_currentUserDetails.OrgId, userId);

                    string concatenatedLocationNames = existingIncidentSites != null && existingIncidentSites.Count > 0
    ? string.Join(", ", existingIncidentSites.Select(site => site.LocationName).ToList())
    : string.Empty;
                    string concatenatedDivisionNames = existingDivisions != null && existingDivisions.Count > 0
    ? string.Join(", ", existingDivisions.Select(division => division.DivisionName).ToList())
    : string.Empty;

                    // The portal password is preferred; the app password is used only when no
                    // portal password was produced.
                    string passwordForEmail = !string.IsNullOrWhiteSpace(originalPassword) ? originalPassword : originalAppPassword;

                    // Portal users, and domain users with a new app password, get the update
                    // event. Its name depends on the domain flow, and a null organisation id is
                    // sent as 0.
                    if (isPortalUser || (useDomainUserFlow && !string.IsNullOrWhiteSpace(originalAppPassword)))
                    {
                        string preferredWhatsAppNumber = GetPreferredWhatsAppNumber(regRequest.WhatsAppCountryCode, regRequest.WhatsAppNumber, regRequest.CountryCode, regRequest.MobileNumber);
                        UpdateUserEventToQueue(org.OrganisationName, regRequest.FirstName + " " + regRequest.LastName, regRequest.Email, passwordForEmail, !useDomainUserFlow ? Events.Update_USER.ToString() : Events.UPDATE_DOMAIN_USER.ToString(), concatenatedDivisionNames, concatenatedLocationNames, oldEmail, regRequest.UserUid, preferredWhatsAppNumber, org.Id != null ? (int)org.Id : 0);
                    }

                    // App users get their own event only when they have an email. The phone number
                    // is sent as the country code joined to the mobile number, with no separator.
                    if (isAppUser && !string.IsNullOrWhiteSpace(regRequest.Email))
                    {
                        UpdateAppUserEventToQueue(org.OrganisationName, regRequest.FirstName + " " + regRequest.LastName, regRequest.Email, regRequest.AppPassword, regRequest.UserUid, regRequest.CountryCode + regRequest.MobileNumber, Events.Update_APP_USER.ToString(), concatenatedDivisionNames, concatenatedLocationNames, org.Id != null ? (int)org.Id : 0);
                    }

                    // Every existing reporting-manager link is soft-deleted first. Each id in the
                    // request is then added as a new active row, and a null or empty list leaves
                    // the user with none.
                    await _repo.SoftDeleteUserReportingManagers(userId);

                    if (regRequest.ReportingManagers != null && regRequest.ReportingManagers.Any())
                    {
                        var reportingManagers = new List<ReportingManagersDBO>();
                        foreach (var reportingManager in regRequest.ReportingManagers)
                        {
                            reportingManagers.Add
                            (
                                new ReportingManagersDBO
                                {
                                    UserId = userId,
                                    OrgId = _currentUserDetails.OrgId,
                                    ReportingManagerUserId = reportingManager,
                                    Status = (int)RecordStatus.Active,
                                    CreatedBy = _currentUserDetails.CurentUserId,
                                    CreatedOn = DateTime.UtcNow,
                                    UpdatedBy = _currentUserDetails.CurentUserId,
                                    UpdatedOn = DateTime.UtcNow,
                                }
                            );
                        }

                        await _repo.AddUserReportingManagers(reportingManagers);
                    }

                    // On an invalid asset type the branch returns Error before the commit.
                    string assetTypeError = ReplaceUserAssetTypes(userId, regRequest.AssetTypeIds);
                    if (assetTypeError != null)
                    {
                        response.Message = assetTypeError;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    if (regRequest.ModuleAssociations != null && regRequest.ModuleAssociations.ModuleMappings != null && regRequest.ModuleAssociations.ModuleMappings.Any())
                    {
                        // The module links are given the open transaction, so they are committed
                        // or lost together with the rest.
                        await CreateUserModuleAssociationsAsync(userId, regRequest, transaction);
                    }


                    // This branch writes no audit entry and keeps the ShowAllIncidents update
                    // inside the transaction.
                    transaction.Commit();

                    response.Data = new BaseResponseData { User = user };
                    response.Status = ResponseStatus.Success;
                }
                else
                {
                    // An omitted site list leaves the user's stored sites as they are.
                    regRequest.IncidentSites = regRequest.IncidentSitesArray == null ? null : new List<IncidentSitesDBO>();
                    // With a null array the null-conditional call skips the loop. With an empty
                    // array the site list stays empty but non-null, which is treated as a full
                    // replacement below.
                    regRequest.IncidentSitesArray?.ForEach(req => regRequest.IncidentSites.Add(new IncidentSitesDBO { Id = req.Value }));
                    _conn.Open();
                    transaction = _conn.BeginTransaction();
                    // Captured before UpdateUserDetails, for the same email-change check as in the
                    // merge branch.
                    UserLoginDBO userLogin = new UserLoginDBO { Email = _repo.GetEmailbyUserId(userId) };

                    // Returns before the commit, with no NotFound status code set on this path.
                    if (userId == 0)
                    {
                        response.Data = new { Error = "User does not exist." };
                        return response;
                    }

                    if (regRequest.DeleteUserPhotosIds != null && regRequest.DeleteUserPhotosIds.Any())
                    {
                        _repo.DeleteUserPhotosByIds(regRequest.DeleteUserPhotosIds);
                    }

                    if (regRequest.DeleteUserAttachmentsIds != null && regRequest.DeleteUserAttachmentsIds.Any())
                    {
                        _repo.DeleteUserAttachmentsByIds(regRequest.DeleteUserAttachmentsIds);
                    }

                    UserDBO user = _repo.GetUserById(userId);

                    UpdateUserDetails(user, regRequest, userId, loginUsingUid, loginUsingEmail, useDomainUserFlow);

                    if (regRequest.UserType == UserType.Visitor)
                    {
                        if (!ValidateAndProcessVisitor(regRequest, response))
                        {
                            return response;
                        }

                        var visitorInfo = _visitorsRepo.GetVisitorByUserIdAndOrgId(userId, _currentUserDetails.OrgId);
                        var visitor = new UserOrganisationVisitorDBO
                        {
                            UserId = userId,
                            OrganisationId = _currentUserDetails.OrgId,
                            PersonToVisitUserId = regRequest.VisitorDetails.PersonToVisitUserId,
                            PurposeOfVisit = regRequest.VisitorDetails.PurposeOfVisit,
                            VisitorEntryTime = regRequest.VisitorDetails.VisitorEntryTime,
                            VisitorExpectedExitTime = regRequest.VisitorDetails.VisitorExpectedExitTime,
                            VisitorActualExitTime = regRequest.VisitorDetails.VisitorActualExitTime,
                            Status = regRequest.VisitorDetails.Status,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = _currentUserDetails.CurentUserId
                        };

                        if (visitorInfo != null)
                        {
                            visitor.Id = visitorInfo.Id;
                            _visitorsRepo.UpdateVisitor(visitor);
                        }
                        else
                        {
                            visitor.CreatedOn = DateTime.UtcNow;
                            visitor.CreatedBy = _currentUserDetails.CurentUserId;
                            _visitorsRepo.InsertVisitor(visitor);
                        }
                    }

                    // Only an explicit false triggers this: every JTI recorded for the user is
                    // blacklisted, and the number affected is logged with the acting user's id.
                    if (regRequest.IsActive == false)
                    {
                        var blacklistedCount = _jwtRepo.BlacklistAllJtisForUserId((long)user.Id);
                        LogInfo($"Current User: {_currentUserDetails.CurentUserId}, JTIs blacklisted count for the userId ({user.Id.Value}) = {blacklistedCount}");
                    }

                    if (regRequest.CompanyId != null)
                    {
                        UpdateCompanyDetails(userId, _currentUserDetails.OrgId, regRequest, user);
                    }

                    if (regRequest.JobDesignationIds != null)
                    {
                        var ptwRepo = new PtwRepo(_conn);
                        _repo.UpdatePermitToWorkRecord(userId, regRequest.JobDesignationIds, _currentUserDetails.OrgId);

                        user.JobDesignationIds = regRequest.JobDesignationIds;
                    }

                    user.ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications;
                    user.SeeAllPtws = regRequest.SeeAllPtws;
                    user.SeeAllInspections = regRequest.SeeAllInspections;
                    user.ShowAllIncidents = regRequest.ShowAllIncidents;

                    // Finds or creates the login record in the same way as the merge branch; the
                    // outputs supply the passwords used in the events.
                    UserLoginDBO existUserLogin = _repo.GetUserLoginRecordByEmail(userId, useDomainUserFlow ? (int?)_currentUserDetails.OrgId : null);
                    var oldEmail = existUserLogin != null && existUserLogin.Email != userLogin.Email ? existUserLogin.Email : string.Empty;
                    if (existUserLogin == null)
                    {
                        userLogin = CreateNewUserLogin(regRequest, userId, loginUsingUid, loginUsingEmail, isPortalUser, useDomainUserFlow, out originalPassword, out originalAppPassword);

                        userLogin.Id = _repo.InsertUserLoginDetails(userLogin);
                    }
                    else
                    {
                        UpdateExistingUserLogin(existUserLogin, regRequest, userId, loginUsingUid, loginUsingEmail, isPortalUser, useDomainUserFlow, out originalPassword, out originalAppPassword);
                    }

                    List<int> RoleIds = new List<int>();
                    RoleIds.Add(1);
                    RoleIds.Add(2);
                    RoleIds.Add(3);

                    // Divisions come only from the request here; the stored divisions are not
                    // merged in.
                    List<UserDivisionDBO> divisions = regRequest.ResponsibleDivisionsArray;

                    // Organisation links are cleared, then rebuilt only for roles 1 to 3 that
                    // appear in the request, so a stored role missing from the request is dropped.
                    _repo.DeleteUserOrganisationByUserIdOrgId((int)user.Id, _currentUserDetails.OrgId);

                    foreach (var roleId in RoleIds)
                    {
                        if (regRequest.RoleIds.Contains(roleId))
                        {
                            if (roleId == (int)Role.Admin)
                            {
                                UpdateAdminRole(user, regRequest, existUserLogin, userLogin, roleId);
                            }
                            else
                            {
                                // Non-admin roles go through AssignNonAdminRole in this branch;
                                // the merge branch uses UpdateNonAdminRole.
                                AssignNonAdminRole(user, regRequest, roleId, userId, divisions);
                            }
                        }
                    }

                    // The store is changed only for a non-empty list, but the returned user always
                    // takes the requested value, even when it is null or empty.
                    if (regRequest.JobTypeIds != null && regRequest.JobTypeIds.Any())
                    {
                        UpdateUserJobTypes(regRequest.JobTypeIds, userId);
                    }

                    user.JobTypeIds = regRequest.JobTypeIds;

                    // Sections and the roles below are replaced only when the request sends a
                    // list; null leaves them unchanged.
                    if (regRequest.SectionIds != null)
                    {
                        UpdateUserSections(regRequest.SectionIds, userId);
                        user.SectionIds = regRequest.SectionIds;
                    }

                    if (regRequest.MimetoRoleId != null)
                    {
                        UpdateMimetoRoleDetails(user, regRequest);
                        user.MimetoRoleId = regRequest.MimetoRoleId;
                    }

                    // The stored ids are read before the new sites are added. The deletions are
                    // decided first and applied last, after the additions.
                    List<int> existingLocationIds = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, userId);

                    List<int> locationIdsToDelete = new List<int>();

                    // For example, stored {3,5} and requested {5,8} mark 3 for deletion and add 8.
                    // When the array was omitted, nothing is added or removed.
                    if (existingLocationIds != null && regRequest.IncidentSites != null)
                    {
                        FindSitesToDelete(existingLocationIds, regRequest.IncidentSites, locationIdsToDelete);
                    }

                    if (regRequest.IncidentSites != null)
                    {
                        AddNewIncidentSites(regRequest.IncidentSites, existingLocationIds, userId);
                    }

                    if (locationIdsToDelete.Count > 0)
                    {
                        _repo.DeleteIncidentSitesByLocationIds(locationIdsToDelete, userId);
                    }

                    // Removal runs before addition, as in the merge branch.
                    if (regRequest.DeleteBatchIds != null && regRequest.DeleteBatchIds.Any()) //Delete batchids associated with User(if) using deleteBatchIds 
                    {

                        DeleteUserFromBatchesOptimized(regRequest.DeleteBatchIds, userId);
                    }

                    if (regRequest.BatchIds != null && regRequest.BatchIds.Any())
                    {
                        AddUserToBatches(regRequest.BatchIds, userId);
                    }


                    OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                    OrganisationDBO org = await organisationRepo.GetOrgById(_currentUserDetails.OrgId);

                    // An organisation owner's email on the organisation record follows the user's
                    // new email.
                    if (org.OwnerId != null && userId == org.OwnerId)
                    {
                        org.Email = regRequest.Email;
                        organisationRepo.UpdateOrganisationOwnerEmail(org);
                    }

                    // Read back after the site and division writes, so the event lists the user's
                    // current assignments.
                    List<IncidentSitesDBO> existingIncidentSites = await _repo.GetIncidentSiteByUserIdOrgId(userId, _currentUserDetails.OrgId);
                    List<UserDivisionDBO> existingDivisions = new DivisionsRepo(_conn).GetDistinctUserOrgDivisionsDetails(_currentUserDetails.OrgId, userId);

                    string concatenatedLocationNames = existingIncidentSites != null && existingIncidentSites.Count > 0
    ? string.Join(", ", existingIncidentSites.Select(site => site.LocationName).ToList())
    : string.Empty;
                    string concatenatedDivisionNames = existingDivisions != null && existingDivisions.Count > 0
    ? string.Join(", ", existingDivisions.Select(division => division.DivisionName).ToList())
    : string.Empty;

                    string passwordForEmail = !string.IsNullOrWhiteSpace(originalPassword) ? originalPassword : originalAppPassword;

                    // Same event rule as the merge branch, with one addition: the returned user
                    // carries the portal password produced by the login step, or an empty string.
                    if (isPortalUser || (useDomainUserFlow && !string.IsNullOrWhiteSpace(originalAppPassword)))
                    {
                        string preferredWhatsAppNumber = GetPreferredWhatsAppNumber(regRequest.WhatsAppCountryCode, regRequest.WhatsAppNumber, regRequest.CountryCode, regRequest.MobileNumber);
                        UpdateUserEventToQueue(org.OrganisationName, regRequest.FirstName + " " + regRequest.LastName, regRequest.Email, passwordForEmail, !useDomainUserFlow ? Events.Update_USER.ToString() : Events.UPDATE_DOMAIN_USER.ToString(), concatenatedDivisionNames, concatenatedLocationNames, oldEmail, regRequest.UserUid, preferredWhatsAppNumber, org.Id != null ? (int)org.Id : 0);
                        user.Password = string.IsNullOrWhiteSpace(originalPassword) ? string.Empty : originalPassword;
                    }

                    if (isAppUser && !string.IsNullOrWhiteSpace(regRequest.Email))
                    {
                        UpdateAppUserEventToQueue(org.OrganisationName, regRequest.FirstName + " " + regRequest.LastName, regRequest.Email, regRequest.AppPassword, regRequest.UserUid, regRequest.CountryCode + regRequest.MobileNumber, Events.Update_APP_USER.ToString(), concatenatedDivisionNames, concatenatedLocationNames, org.Id != null ? (int)org.Id : 0);
                    }
                    // The escalation settings are written, then read back so the response shows
                    // what is stored.
                    UpdateEscalateConfigByUserId((int)user.Id, regRequest.EscalateConfig);
                    user.EscalateConfig = _repo.GetEscalateNotificationsByUserId((int)user.Id);

                    // A non-empty list replaces all department links. A null or empty list removes
                    // them all.
                    if (regRequest.Departments != null && regRequest.Departments.Any())
                    {
                        _repo.RemoveUserDepartmentAssociations(userId, _currentUserDetails.CurentUserId, _currentUserDetails.OrgId);

                        foreach (var user_dep in regRequest.Departments.Select(d => d.Id).ToList())
                        {
                            _repo.AssociateUserWithDepartment(userId, user_dep, _currentUserDetails.CurentUserId, _currentUserDetails.OrgId);
                        }
                    }
                    else
                    {
                        _repo.RemoveUserDepartmentAssociations(userId, _currentUserDetails.CurentUserId, _currentUserDetails.OrgId);
                    }

                    // Departments are read back so the returned user shows the links just written.
                    user.Departments = new InspectionsRepo(_conn).GetUserDepartments(userId, _currentUserDetails.OrgId);



                    // Soft-delete, then re-add each requested manager as an active row.
                    await _repo.SoftDeleteUserReportingManagers(userId);

                    if (regRequest.ReportingManagers != null && regRequest.ReportingManagers.Any())
                    {
                        var reportingManagers = new List<ReportingManagersDBO>();
                        foreach (var reportingManager in regRequest.ReportingManagers)
                        {
                            reportingManagers.Add
                            (
                                new ReportingManagersDBO
                                {
                                    UserId = userId,
                                    OrgId = _currentUserDetails.OrgId,
                                    ReportingManagerUserId = reportingManager,
                                    Status = (int)RecordStatus.Active,
                                    CreatedBy = _currentUserDetails.CurentUserId,
                                    CreatedOn = DateTime.UtcNow,
                                    UpdatedBy = _currentUserDetails.CurentUserId,
                                    UpdatedOn = DateTime.UtcNow,
                                }
                            );
                        }

                        await _repo.AddUserReportingManagers(reportingManagers);
                    }

                    // On an invalid asset type the branch returns Error before the commit.
                    string assetTypeError = ReplaceUserAssetTypes(userId, regRequest.AssetTypeIds);
                    if (assetTypeError != null)
                    {
                        response.Message = assetTypeError;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    if (regRequest.ModuleAssociations != null && regRequest.ModuleAssociations.ModuleMappings != null && regRequest.ModuleAssociations.ModuleMappings.Any())
                    {
                        await CreateUserModuleAssociationsAsync(userId, regRequest, transaction);
                    }


                    // Clearing the field after the commit stops the catch block from rolling back
                    // a transaction that has already been committed.
                    transaction.Commit();
                    transaction = null;

                    // This flag update runs after the commit, outside the transaction. If it
                    // throws, the committed changes stay and the response still reports Error.
                    if (regRequest.ShowAllIncidents != null)
                    {
                        var isShowAllIncidentsSittingInDb = await _repo.GetShowAllIncidentsFlag(userId, _currentUserDetails.OrgId);
                        if (isShowAllIncidentsSittingInDb != regRequest.ShowAllIncidents) // Do not update if it is same value
                        {
                            _repo.UpdateShowAllIncidentFlag((bool)regRequest.ShowAllIncidents, userId, _currentUserDetails.OrgId);
                        }
                        user.ShowAllIncidents = regRequest.ShowAllIncidents;
                    }

                    // The "after" state is read once everything is written, and the audit entry
                    // compares it with the snapshot taken at the start.
                    var updatedUserAuditLog = await GetUserDetails(userId, _currentUserDetails.OrgId).ConfigureAwait(false);

                    await LogAuditAsync((int)user.Id, AuditLogEntityType.User, AuditLogChangeType.Updated, existingUserAuditLog, updatedUserAuditLog);
                    response.Data = new BaseResponseData { User = user };
                    response.Status = ResponseStatus.Success;
                }
            }

            catch (Exception ex)
            {
                // Rolls back only while a transaction is still open; after the replace branch's
                // commit the field is null.
                transaction?.Rollback();

                response.Status = ResponseStatus.Error;
                // The caller sees only this generic message; the exception details go to the error
                // log.
                response.Message = "An unexpected error occurred.";

                LogError(ex, null, nameof(UpdateAllUserTypesInternal));
            }
            finally
            {
                // Runs on every exit, including the early returns, so the opened connection is
                // always closed.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces the user's asset types with the given ones. Returns the error message when one
        /// of them is not an asset type of the organisation (the old ones are then already
        /// removed), else null.
        /// </summary>
        private string ReplaceUserAssetTypes(int userId, List<int> assetTypeIds)
        {
            // The old asset types are removed before anything is checked, so a null or empty list
            // leaves the user with none.
            _repo.DeleteUserAssetTypes(userId, _currentUserDetails.OrgId, _currentUserDetails.CurentUserId);

            if (assetTypeIds != null && assetTypeIds.Any())
            {
                // Validity is judged by count. For example, ids [4,9] where only 4 belongs to the
                // organisation returns one row, and 1 != 2 gives the error.
                var assetTypeCount = new AssetsRepo(_conn).GetAssetTypesByOrgAndAssetTypeIds(_currentUserDetails.OrgId, assetTypeIds).Count;
                if (assetTypeCount != assetTypeIds.Count)
                {
                    return $"Invalid Asset Types: One or More AssetTypeId is Invalid OR does not belong to OrganizationId {_currentUserDetails.OrgId}.";
                }

                // Reached only when every id matched, so the insert takes the full requested list.
                _repo.InsertUserAssetTypes(userId, assetTypeIds, _currentUserDetails.CurentUserId, _currentUserDetails.OrgId);
            }
            // Null tells the caller the replacement succeeded.
            return null;
        }
    }
}
