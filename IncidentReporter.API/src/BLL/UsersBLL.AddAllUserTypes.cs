/*
 * Registers a user of any supported type (portal admin, field staff app user or visitor) for the
 * current organisation, or reuses an existing user record that matches the request.
 * AddAllUserTypesInternal runs staged validation first, using the helpers below, which put an
 * error payload on the shared response and return false so the caller stops. It then writes the
 * user, login, organisation and division links, sites, departments, reporting managers and module
 * associations inside one MySQL transaction on the shared _conn. After the commit it queues
 * notification events and writes an audit entry. GenerateUserQrCode builds a per-user link,
 * renders it as a PNG, saves it locally, uploads it to S3, and returns the relative path that is
 * stored on the user.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using QRCoder;
using System;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web;
using System.Net;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;



namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        #region AddAllUserTypesInternal
        /// <summary>
        /// useDomainUserFlow changes several steps: it skips the mobile-number lookup and requires
        /// a UID for portal users, enforces the portal user limit, scopes the login lookup to the
        /// organisation and selects the ADD_DOMAIN_USER event.
        /// </summary>
        private async Task<BaseResponse> AddAllUserTypesInternal(AddAllUserTypeRequest regRequest, bool useDomainUserFlow)
        {
            // The response starts as Fail, so every early return reports failure; Success is set
            // only at the very end of the try block.
            BaseResponse _response = new BaseResponse(ResponseStatus.Fail);
            // A null trx means there is nothing to roll back, which is why the catch checks it
            // before calling Rollback.
            MySqlTransaction trx = null;
            try
            {
                int countryId = 0;
                int userId = 0;
                int whatsAppCountryId = 0;
                string originalPassword = string.Empty;
                // Whether a UID and an email were supplied decides which login identifiers are
                // enabled; both flags are passed to CreateOrUpdateUser and to the login DTO.
                bool loginUsingUid = String.IsNullOrWhiteSpace(regRequest.UserUid) ? false : true;
                bool loginUsingEmail = String.IsNullOrWhiteSpace(regRequest.Email) ? false : true;
                // A request can hold both roles; in that case the notification branch below treats
                // the user as a portal user, because isPortalUser is tested first.
                bool isPortalUser = regRequest.RoleIds.Contains((int)Role.Admin);
                bool isAppUser = regRequest.RoleIds.Contains((int)Role.FieldStaff);

                // Besides checking the request, the validator resolves country ids from dialing
                // codes and strips leading zeros from MobileNumber in place (for example "0712345"
                // becomes "712345"). Outside the domain flow it can also return the id of a user
                // who already has that mobile number.
                if (!ValidateAddAllUserTypesRequest(regRequest, _response, isAppUser, isPortalUser, useDomainUserFlow, out countryId, out whatsAppCountryId, out userId))
                {
                    return _response;
                }
                if (!string.IsNullOrWhiteSpace(regRequest.FirstName) && !string.IsNullOrWhiteSpace(regRequest.LastName))
                {
                    // Name uniqueness is checked only when both names are present, and the
                    // request's CompanyId is passed along with them.
                    var isUnique = await ValidateDuplicateFirstNameAndLastNames(regRequest.FirstName, regRequest.LastName, null, regRequest.CompanyId);
                    if (!isUnique)
                    {
                        // Only Data is filled here; Status stays Fail from initialisation and no
                        // HTTP code is set.
                        _response.Data = new
                        {
                            error = "A user with the same first name and last name already exists."
                        };
                        return _response;
                    }
                }

                // Missing dialing codes are filled in from the ids, because the codes are later
                // joined to the numbers to build notification phone numbers.
                if (regRequest.CountryId != 0 && string.IsNullOrWhiteSpace(regRequest.CountryCode))
                {
                    regRequest.CountryCode = _repo.GetCountryCodeByCountryId(regRequest.CountryId);
                }

                if (regRequest.WhatsAppCountryId != 0 && string.IsNullOrWhiteSpace(regRequest.WhatsAppCountryCode))
                {
                    regRequest.WhatsAppCountryCode = _repo.GetCountryCodeByCountryId(regRequest.WhatsAppCountryId);
                }

                // Validate Contract Dates
                if (regRequest.ContractStartedOn.HasValue && regRequest.ContractEndsOn.HasValue)
                {
                    // Equal start and end dates pass; only a start strictly after the end is
                    // rejected.
                    if (regRequest.ContractStartedOn.Value > regRequest.ContractEndsOn.Value)
                    {
                        _response.Status = ResponseStatus.Fail;
                        _response.Message = "The contract's start date cannot be later than its end date.";
                        _response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return _response;
                    }
                }

                if (regRequest.UserType == UserType.Visitor)
                {
                    // Visitor-specific validation writes its own details into _response; this
                    // method adds only the 400 status.
                    if (!ValidateAndProcessVisitor(regRequest, _response))
                    {
                        _response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return _response;
                    }
                }

                // If a user matches the email, mobile number or UID, that user's id replaces any
                // id found by the validator and is handed to CreateOrUpdateUser.
                var existingUser = ValidateDuplicateRecordForEmailMobileNumberAndUid(regRequest, countryId, out var validationResponse);
                if (existingUser != null)
                {
                    userId = existingUser.Id.Value;
                }

                // The duplicate check reports through validationResponse; on failure only the HTTP
                // code is set on _response, whose Status is still Fail.
                if (validationResponse.Status == ResponseStatus.Fail)
                {
                    _response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return _response;
                }

                // The portal user count limit applies only to domain-flow portal users.
                if (useDomainUserFlow && isPortalUser)
                {
                    if (!ValidatePortalUsersCount(_currentUserDetails.OrgId, _response))
                    {
                        _response.ErrorCode = ErrorCode.PortalUserCountLimitExceeded;
                        return _response;
                    }
                }

                var areMultipleReportingManagersAllowed = await ValidateMultipleReportingManagersAllowed(_currentUserDetails.OrgId, regRequest);
                if (!areMultipleReportingManagersAllowed)
                {
                    _response.Status = ResponseStatus.Fail;
                    _response.Message = "Multiple Reporting Managers are not allowed.";
                    _response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return _response;
                }

                // IncidentSites is always rebuilt from IncidentSitesArray, with each entry's Value
                // becoming an Id; a null array leaves an empty list.
                regRequest.IncidentSites = new List<IncidentSitesDBO>();
                regRequest.IncidentSitesArray?.ForEach(req =>
                {
                    regRequest.IncidentSites.Add(new IncidentSitesDBO { Id = req.Value });
                });

                // All writes from here share this transaction. An exception rolls it back in the
                // catch, and the finally closes _conn on every exit, including the early returns
                // above.
                _conn.Open();
                trx = _conn.BeginTransaction();

                UserLoginDBO userLoginData = new UserLoginDBO();

                // The id on the returned user is used for every write that follows.
                var user = CreateOrUpdateUser(regRequest, userId, countryId, whatsAppCountryId, loginUsingEmail, loginUsingUid);
                userId = user.Id.Value;

                if (regRequest.UserType == UserType.Visitor)
                {
                    // The visitor row ties the user to the current organisation and records the
                    // caller as its creator.
                    var userOrgVisitor = new UserOrganisationVisitorDBO
                    {
                        UserId = userId,
                        OrganisationId = _currentUserDetails.OrgId,
                        PersonToVisitUserId = regRequest.VisitorDetails.PersonToVisitUserId,
                        PurposeOfVisit = regRequest.VisitorDetails.PurposeOfVisit,
                        VisitorEntryTime = regRequest.VisitorDetails.VisitorEntryTime,
                        VisitorExpectedExitTime = regRequest.VisitorDetails.VisitorExpectedExitTime,
                        VisitorActualExitTime = regRequest.VisitorDetails.VisitorActualExitTime,
                        Status = regRequest.VisitorDetails.Status,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId
                    };
                    _visitorsRepo.InsertVisitor(userOrgVisitor);
                }


                // Job types and sections are inserted only when the lists are non-empty.
                if (regRequest.JobTypeIds != null && regRequest.JobTypeIds.Any())
                {
                    _repo.BatchInsertUserJobTypes(userId, regRequest.JobTypeIds, _currentUserDetails.OrgId, _currentUserDetails.CurentUserId);
                }

                if (regRequest.SectionIds != null && regRequest.SectionIds.Any())
                {
                    _repo.BatchInsertUserSections(userId, _currentUserDetails.OrgId, regRequest.SectionIds, _currentUserDetails.CurentUserId);
                }

                // These values are copied onto user so the response payload reflects what was
                // written.
                user.Id = userId;
                user.JobTypeIds = regRequest.JobTypeIds;
                user.SectionIds = regRequest.SectionIds;

                if (regRequest.MimetoRoleId != null)
                {
                    UpdateMimetoRoleDetails(user, regRequest);
                }

                if (regRequest.CompanyId.HasValue)
                {
                    UpdateCompanyDetails(userId, _currentUserDetails.OrgId, regRequest, user);
                }


                if (regRequest.JobDesignationIds != null && regRequest.JobDesignationIds.Any())
                {
                    var jobDesignationIds = regRequest.JobDesignationIds;
                    var ptwRepo = new PtwRepo(_conn);
                    // Permit-to-work data for the user's job designations is updated only when at
                    // least one designation id is given.
                    _repo.UpdatePermitToWorkRecord(userId, jobDesignationIds, _currentUserDetails.OrgId);
                    user.JobDesignationIds = regRequest.JobDesignationIds;
                }

                user.ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications;
                user.SeeAllInspections = regRequest.SeeAllInspections;
                user.SeeAllPtws = regRequest.SeeAllPtws;
                user.ShowAllIncidents = regRequest.ShowAllIncidents;

                // The existing login is looked up by user id and is scoped to the organisation
                // only in the domain flow; otherwise a null org id is passed.
                var existingUserLoginRecord = _repo.GetUserLoginRecordByEmail(user.Id.Value, useDomainUserFlow ? _currentUserDetails.OrgId : default(int?));
                var orgSettings = _repo.GetOrganisationSettingsByOrgId(_currentUserDetails.OrgId);
                // The portal password pattern is optional; it is null when the organisation has no
                // settings or no additional settings, and it is passed to CreateUserLogin.
                var regExp = orgSettings?.AdditionalSettings?.PortalPasswordRegExp;

                var userLoginInfoDto = new UserLoginInfoDto
                {
                    UserId = userId,
                    OrganisationId = useDomainUserFlow ? _currentUserDetails.OrgId : default(int?),
                    IsPortalUser = isPortalUser,
                    LoginUsingEmail = loginUsingEmail,
                    LoginUsingUid = loginUsingUid,
                    ExistingUserLoginRecord = existingUserLoginRecord,
                    User = user
                };

                // With no existing login, a new one is built and inserted, and its generated id is
                // stored. Otherwise the existing one is updated as needed. Either way
                // originalPassword comes back through out for the notification events.
                if (userLoginInfoDto.ExistingUserLoginRecord == null)
                {
                    userLoginData = CreateUserLogin(userLoginInfoDto, regRequest, out originalPassword, regExp);
                    userLoginData.Id = _repo.InsertUserLoginDetails(userLoginData);
                }
                else
                {
                    userLoginData = UpdateUserLoginIfRequired(userLoginInfoDto, regRequest, out originalPassword, existingUserLoginRecord, orgSettings);
                }

                var notificationValidationResponse = ValidateNotificationFlags(regRequest);
                // An Error status here returns before the commit below is reached.
                if (notificationValidationResponse.Status == ResponseStatus.Error)
                {
                    _response.Status = notificationValidationResponse.Status;
                    _response.Message = notificationValidationResponse.Message;
                    return _response;
                }

                var userOrgDivisionDto = new UserOrgDivisionDto
                {
                    UserId = userId,
                    ResponsibleDivisions = regRequest.ResponsibleDivisionsArray,
                    ExistingUserLogin = existingUserLoginRecord,
                    UserLogin = userLoginData,
                    User = user
                };

                // Membership for this organisation is deleted before
                // UpdateUserOrganisationAndDivisions writes it again, so the organisation and
                // division rows end up matching this request.
                _repo.DeleteUserOrganisationByUserIdOrgId(userId, _currentUserDetails.OrgId);
                UpdateUserOrganisationAndDivisions(userOrgDivisionDto, regRequest);


                if (regRequest.IncidentSites != null && regRequest.IncidentSites.Any())
                {
                    // Only sites not already linked are inserted, and existing links are left as
                    // they are. Example: existing {1, 2} and incoming {2, 3} inserts only 3, and 1
                    // stays linked.
                    List<int> incomingIds = regRequest
                        .IncidentSites
                        .Select(site => site.Id)
                        .ToList();

                    List<int> existingLocationIds = _repo.GetExistingLocationIdsByUserId(userId);
                    List<int> locationIdsToBeAdded = incomingIds
                        .Where(id => !existingLocationIds.Contains(id))
                        .ToList();

                    if (locationIdsToBeAdded.Any())
                    {
                        _repo.BulkInsertIncidentSites(locationIdsToBeAdded, userId);
                    }
                }

                // The QR code is generated and its path saved on the user's site record while the
                // transaction is still open.
                user.UserQrCodeImage = GenerateUserQrCode(user.Id.Value, _currentUserDetails.OrgId);
                _repo.UpdateUserSiteForQrCode(user.UserQrCodeImage, user.Id.Value, _currentUserDetails.OrgId);


                if (regRequest.EscalateConfig != null && regRequest.EscalateConfig.Count > 0)
                {
                    this.CreateEscalateConfigByUserId(user.Id.Value, regRequest.EscalateConfig);
                    // After the escalation settings are written, they are read back so the
                    // returned user carries the stored form.
                    user.EscalateConfig = _repo.GetEscalateNotificationsByUserId(user.Id.Value);
                }


                if (regRequest.Departments != null && regRequest.Departments.Any())
                {
                    var departmentIds = regRequest.Departments.Select(d => d.Id).ToList();
                    // Each department id is associated with its own repository call.
                    foreach (var departmentId in departmentIds)
                    {
                        _repo.AssociateUserWithDepartment(userId, departmentId, _currentUserDetails.CurentUserId, _currentUserDetails.OrgId);
                    }
                }
                var inspectionsrepo = new InspectionsRepo(_conn);
                // Departments are read back even when none were supplied, so the response shows
                // every department linked to the user.
                user.Departments = inspectionsrepo.GetUserDepartments(userId, _currentUserDetails.OrgId);

                if (regRequest.BatchIds != null && regRequest.BatchIds.Any())
                {
                    AddUserToBatchParticipants(regRequest.BatchIds, userId);
                }

                if (regRequest.ReportingManagers != null && regRequest.ReportingManagers.Any())
                {
                    var userReportingManagers = new List<ReportingManagersDBO>();

                    foreach (var reportingManager in regRequest.ReportingManagers)
                    {
                        // Each manager id becomes an Active row whose created and updated fields
                        // share the current user and UTC time.
                        userReportingManagers.Add(new ReportingManagersDBO
                        {
                            UserId = userId,
                            OrgId = _currentUserDetails.OrgId,
                            ReportingManagerUserId = reportingManager,
                            Status = (int)RecordStatus.Active,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            UpdatedBy = _currentUserDetails.CurentUserId,
                            UpdatedOn = DateTime.UtcNow,
                        });
                    }

                    await _repo.AddUserReportingManagers(userReportingManagers);
                }

                if (regRequest.ModuleAssociations != null)
                {
                    // Module associations receive trx explicitly so they are written within the
                    // same transaction.
                    await CreateUserModuleAssociationsAsync(userId, regRequest, trx);
                }


                trx.Commit();
                // Clearing trx after the commit stops the catch from rolling back committed work
                // if a later notification or audit step throws.
                trx = null;

                // The reads from here on only gather text for notifications; organisation.Id.Value
                // is then used directly.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(_currentUserDetails.OrgId);

                var incidentSites = await _repo.GetIncidentSiteByUserIdOrgId(userId, _currentUserDetails.OrgId);
                var userDivisions = new DivisionsRepo(_conn).GetDistinctUserOrgDivisionsDetails(_currentUserDetails.OrgId, userId);
                // Division names are joined with ", " (for example "North, South"); with no
                // divisions the result is an empty string. Site names below use the same pattern.
                var userOrgDivisionDetails = userDivisions != null && userDivisions.Count > 0 ? String.Join(", ", userDivisions.Select(division => division.DivisionName).ToList()) : String.Empty;

                var siteLocations = incidentSites != null && incidentSites.Count > 0 ? String.Join(", ", incidentSites.Select(site => site.LocationName).ToList()) : String.Empty;
                var isConsentRequired = orgSettings?.IsConsentRequired ?? false;
                var isUserConsentRecordPresent = _repo.IsUserConsentRecordPresent(userId, organisation.Id.Value);
                var portalUserFullName = regRequest.FirstName + " " + regRequest.LastName;
                // The mobile number is the dialing code and the number joined with nothing in
                // between; for example "44" and "712345" give "44712345".
                var portalUserMobileNumber = regRequest.CountryCode + regRequest.MobileNumber;

                // The helper chooses the WhatsApp number to notify from the WhatsApp pair and the
                // mobile pair.
                var preferredWhatsApp = GetPreferredWhatsAppNumber(
                    regRequest.WhatsAppCountryCode,
                    regRequest.WhatsAppNumber,
                    regRequest.CountryCode,
                    regRequest.MobileNumber
                );

                if (isPortalUser)
                {
                    // When the organisation requires consent and none is recorded, the membership
                    // is marked inactive, a consent record is created, and a consent event
                    // carrying the record's ReferenceId is queued instead of the normal welcome
                    // event.
                    if (isConsentRequired && !isUserConsentRecordPresent)
                    {
                        _repo.MarkUserOrganisationAsInactive(userId, organisation.Id.Value);
                        var userConsentDbo = this.CreateUserConsentRecord(userId, organisation.Id.Value, UserConsentMedium.PortalLogin, _currentUserDetails.CurentUserId);

                        this.AddUserConsentEventToQueue(
                            organisation.OrganisationName,
                            portalUserFullName,
                            regRequest.Email,
                            originalPassword,
                            Events.ADD_USER_WITH_CONSENT.ToString(),
                            userConsentDbo.ReferenceId,
                            preferredWhatsApp,
                            organisation.Id ?? 0
                        );
                    }
                    else
                    {
                        this.AddUserEventToQueue(
                            orgName: organisation.OrganisationName,
                            displayName: portalUserFullName,
                            email: regRequest.Email,
                            password: originalPassword,
                            eventName: (useDomainUserFlow ? Events.ADD_DOMAIN_USER.ToString() : Events.ADD_USER.ToString()),
                            userIncidentSites: siteLocations,
                            userDivisions: userOrgDivisionDetails,
                            whatsAppNumber: preferredWhatsApp,
                            userUid: regRequest.UserUid,
                            organisationId: organisation.Id ?? 0,
                            mobileNumber: portalUserMobileNumber
                        );
                    }

                    // The plain password is placed on the returned user only in the portal branch.
                    user.Password = originalPassword;
                }
                else if (isAppUser)
                {
                    // The app-user consent flow runs only when a WhatsApp number exists. Otherwise
                    // an event is queued only if there is an email or a WhatsApp number; with
                    // neither, no event is queued.
                    if (isConsentRequired && !isUserConsentRecordPresent && !string.IsNullOrWhiteSpace(regRequest.WhatsAppNumber))
                    {
                        _repo.MarkUserOrganisationAsInactive(userId, organisation.Id.Value);
                        this.CreateUserConsentRecord(userId, organisation.Id.Value, UserConsentMedium.Whatsapp, _currentUserDetails.CurentUserId);
                        this.AddAppUserConsentEventToQueue(userId, organisation.Id.Value, organisation.OrganisationName, portalUserFullName, regRequest.Email, originalPassword, regRequest.UserUid, portalUserMobileNumber, Events.ADD_APP_USER_WITH_CONSENT.ToString());
                    }
                    else if (!string.IsNullOrWhiteSpace(regRequest.Email) || !string.IsNullOrWhiteSpace(regRequest.WhatsAppNumber))
                    {
                        this.AddAppUserEventToQueue(
                            organisation.OrganisationName,
                            portalUserFullName,
                            regRequest.Email,
                            originalPassword,
                            regRequest.UserUid,
                            portalUserMobileNumber,
                            Events.ADD_APP_USER.ToString(),
                            userOrgDivisionDetails,
                            siteLocations,
                            preferredWhatsApp,
                            organisation.Id ?? 0
                        );
                    }
                }

                // The audit entry stores the full user details read after the commit, with a null
                // old value because this is a creation.
                var userAuditLog = await GetUserDetails(userId, _currentUserDetails.OrgId).ConfigureAwait(continueOnCapturedContext: false);
                await this.LogAuditAsync(user.Id.Value, AuditLogEntityType.User, AuditLogChangeType.Created, null, userAuditLog);

                // Prepare response data
                _response.Data = new BaseResponseData
                {
                    User = user
                };

                _response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // The rollback runs only while a transaction is open and not yet committed.
                if (trx != null)
                {
                    trx.Rollback();
                }
                // The caller receives a generic message; the exception itself goes only to the
                // error log.
                _response.Status = ResponseStatus.Error;
                _response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, nameof(AddAllUserTypesInternal));
            }
            finally
            {
                // The finally closes the connection on every path, including validation failures
                // that return before it was opened.
                _conn.Close();
            }
            return _response;
        }
        #endregion

        #region GenerateUserQrCode
        /// <summary>
        /// Builds the user's link, renders it as a QR image, stores it, and returns the relative
        /// path, not a full URL.
        /// </summary>
        public String GenerateUserQrCode(int userId, int orgId)
        {
            String qrCodeUrl = CreateQrCodeUrl(userId, orgId);
            return GenerateAndStoreQrCode(qrCodeUrl, userId);
        }

        private String CreateQrCodeUrl(int userId, int orgId)
        {
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            // Blocks on the asynchronous organisation lookup; an organisation that is missing or
            // has no subdomain falls back to "portal".
            var org = orgRepo.GetOrgById(orgId).GetAwaiter().GetResult();
            String subdomain = org?.SubDomain ?? "portal";
            // TELMEVO_BASE_LINK_DOMAIN is used as a format string with the subdomain in slot {0}.
            // The URL pattern's {orgId} and {userId} tokens are then replaced; for example org 7
            // and user 42 give the pattern with 7 and 42 filled in.
            String baseUrl = String.Format(ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"], subdomain);
            String linkPattern = ConfigurationManager.AppSettings["USER_QR_CODE_URL_PATTERN"];
            return baseUrl + linkPattern.Replace("{orgId}", orgId.ToString()).Replace("{userId}", userId.ToString());
        }

        private String GenerateAndStoreQrCode(string qrCodeUrl, int userId)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // Error correction level Q lets a code be read with roughly a quarter of it damaged,
            // per the QR standard.
            QRCodeData qrCodedata = qrGenerator.CreateQrCode(qrCodeUrl, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodedata);
            // Each QR module is drawn 20 pixels wide.
            Bitmap qrCodeBmp = qrCode.GetGraphic(20);

            // The template's {guid} token gets a new Guid on each call, so regenerating a user's
            // code writes a new file instead of overwriting the old one.
            String qrCodeFileName = ConfigurationManager.AppSettings["USER_QR_CODE_FILE_TEMPLATE"]
                .Replace("{userId}", userId.ToString())
                .Replace("{guid}", Guid.NewGuid().ToString());
            String qrCodeUrlPath = Path.Combine(ConfigurationManager.AppSettings["USER_QR_CODE_FOLDER"], qrCodeFileName);
            // MapPath needs HttpContext.Current, so this works only while handling a web request.
            String qrCodeFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", qrCodeUrlPath));

            // The folder is created before saving so that Save does not fail on a missing
            // directory.
            AttachmentsHelper.CreateDirectory(ConfigurationManager.AppSettings["USER_QR_CODE_FOLDER"]);
            qrCodeBmp.Save(qrCodeFilePath, ImageFormat.Png);
            // The relative path is used both as the S3 key and as the return value stored on the
            // user.
            AttachmentsHelper.UploadFileToS3(qrCodeFilePath, qrCodeUrlPath);
            return qrCodeUrlPath;
        }
        #endregion

        #region ValidateRequest
        /// <summary>
        /// Requires DisplayName, resolves the country id from the dialing code (a result of 0 means
        /// an unknown code), strips leading zeros from the mobile number, and reports any user who
        /// already has that mobile number through userId.
        /// </summary>
        private bool ValidateRequest(AddUserRequest request, BaseResponse response, out int countryId, out int userId)
        {
            countryId = 0;
            userId = 0;

            if (string.IsNullOrWhiteSpace(request.DisplayName))
            {
                response.Data = new
                {
                    error = "DisplayName is required."
                };
                return false;
            }

            if (!String.IsNullOrWhiteSpace(request.CountryCode))
            {
                countryId = _repo.GetCountryIdByCountryCode(request.CountryCode);
                if (countryId == 0)
                {
                    response.Data = new
                    {
                        error = "Please Enter Valid Country Code."
                    };
                    return false;
                }
            }

            if (!String.IsNullOrWhiteSpace(request.MobileNumber))
            {
                request.MobileNumber = request.MobileNumber.TrimStart(new char[] { '0' });
                var doesUserExists = _repo.GetUserIDByMobileNumber(request.MobileNumber, request.CountryCode);
                if (doesUserExists != null)
                {
                    userId = doesUserExists.Id.Value;
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. CompanyId is always required,
        /// and any supplied country codes must resolve to a nonzero id. Outside the domain flow,
        /// portal users need an email. In the domain flow, portal users need a UID. App users
        /// always need a mobile number or a UID.
        /// </summary>
        private bool ValidateAddAllUserTypesRequest(AddAllUserTypeRequest request, BaseResponse response, bool isAppUser, bool isPortalUser, bool useDomainUserFlow, out int countryId, out int whatsAppCountryId, out int userId)
        {
            countryId = 0;
            whatsAppCountryId = 0;
            userId = 0;

            if (!String.IsNullOrWhiteSpace(request.CountryCode))
            {
                countryId = _repo.GetCountryIdByCountryCode(request.CountryCode);
                if (countryId == 0)
                {
                    response.Data = new
                    {
                        error = "Please Enter Valid Country Code."
                    };
                    return false;
                }
            }
            if (!request.CompanyId.HasValue)
            {
                response.Data = new
                {
                    error = "Company Id is required"
                };
                return false;
            }
            if (!String.IsNullOrWhiteSpace(request.WhatsAppCountryCode))
            {
                whatsAppCountryId = _repo.GetCountryIdByCountryCode(request.WhatsAppCountryCode);
                if (whatsAppCountryId == 0)
                {
                    response.Data = new
                    {
                        error = "Please Enter Valid Whatsapp Country Code."
                    };
                    return false;
                }
            }

            if (!String.IsNullOrWhiteSpace(request.MobileNumber))
            {
                request.MobileNumber = request.MobileNumber.TrimStart(new char[] { '0' });
                // The domain flow skips the mobile-number lookup, so userId stays 0 there.
                if (!useDomainUserFlow)
                {
                    var doesUserExists = _repo.GetUserIDByMobileNumber(request.MobileNumber, request.CountryCode);
                    if (doesUserExists != null)
                    {
                        userId = doesUserExists.Id.Value;
                    }
                }
            }

            if (!useDomainUserFlow && isPortalUser && String.IsNullOrWhiteSpace(request.Email))
            {
                response.Data = new
                {
                    error = "Please Enter email for portal user"
                };
                return false;
            }


            if (!useDomainUserFlow && isAppUser && (String.IsNullOrWhiteSpace(request.MobileNumber) && String.IsNullOrWhiteSpace(request.UserUid)))
            {
                response.Data = new
                {
                    error = "Please Enter at least one of mobile or unique user id for app user"
                };
                return false;
            }

            if (useDomainUserFlow)
            {
                if (isPortalUser && String.IsNullOrWhiteSpace(request.UserUid))
                {
                    response.Data = new
                    {
                        error = "Please enter unique user id"
                    };
                    return false;
                }

                if (isAppUser && (String.IsNullOrWhiteSpace(request.MobileNumber) && String.IsNullOrWhiteSpace(request.UserUid)))
                {
                    response.Data = new
                    {
                        error = "Please Enter at least one of mobile or unique user id for app user"
                    };
                    return false;
                }
            }

            return true;
        }

        #region CheckDuplicateUserExistence
        /// <summary>
        /// Runs only when at least one of email, mobile number or UID is present; otherwise it
        /// returns true with duplicateUser null.
        /// </summary>
        private bool CheckDuplicateUserExistence(AddAllUserTypeRequest regRequest, int countryId, int userId, ref BaseResponse response, out UserDBO duplicateUser)
        {
            duplicateUser = null;
            if (!String.IsNullOrWhiteSpace(regRequest.Email) || !String.IsNullOrWhiteSpace(regRequest.MobileNumber) ||
                        !String.IsNullOrWhiteSpace(regRequest.UserUid))
            {
                bool doAssociatesSitesExist = false;
                // Membership is checked for the userId passed in, not for the user matched by
                // email, mobile number or UID.
                var userExistsInOrg = _repo.CheckUserByOrgIdUserId(_currentUserDetails.OrgId, userId);

                // Fetch user using email, mobile number, and UID
                duplicateUser = _repo.GetUserByEmailOrMobileOrUid(regRequest.Email, regRequest.MobileNumber, countryId, regRequest.UserUid);

                // Check if site associations exist
                if (duplicateUser != null)
                {
                    // Site association is checked for the matched user against the requested sites
                    // within the current organisation.
                    doAssociatesSitesExist = _repo.CheckSiteExistenceByUserId(duplicateUser.Id, regRequest.IncidentSitesArray, _currentUserDetails.OrgId);
                }

                // Proceed with duplicate user check logic
                if (userExistsInOrg != null && !doAssociatesSitesExist)
                {
                    response.ErrorCode = ErrorCode.UserAlreadyExistInOrganisation;
                    response.Data = userId;
                    response.Message = "User already exists in the organisation.";
                    _logger.Error("User already exists in the organisation.");
                    response.Status = ResponseStatus.Fail;
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
