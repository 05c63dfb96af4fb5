/*
 * Onboards a mobile user through a one-time code, and also resolves module keyword groups and
 * stores per-user dashboards. SendOtpToUser replaces any live code for the number and sends the
 * new one by WhatsApp, except for configured test numbers. PwaOtpVerificationAsync checks that
 * code, fills the request with the existing-user flag, category ids and role ids, then opens a
 * transaction on the shared _conn. Inside it the create and link helpers run in a fixed order,
 * each reading ids left on the request by earlier steps; batch membership and the JWT come after
 * commit. Each dashboard method acts only when userId equals the logged-in user.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using IncidentReporter.API.Models;
using MySql.Data.MySqlClient;
using System.Configuration;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        #region OTP Verification

        /// <summary>
        /// Returns Fail with a message when the WhatsApp send fails, but the new OTP row has
        /// already been stored and earlier codes deactivated by then.
        /// </summary>
        BaseResponse SendOtpToUser(PwaOtpRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            // Leading zeros are stripped the same way during verification, so both paths use one
            // stored form, for example "0071234" becomes "71234".
            request.MobileNumber = request.MobileNumber.TrimStart('0');

            // Entries are compared exactly as split, so spaces around commas become part of an
            // entry. A "*" entry makes every number a test number.
            var testMobList = ConfigurationManager.AppSettings["OTP_TEST_MOBILE_NUMBERS"].Split(',');

            // A non-empty testOtp marks a test number. It is passed to CreateOTP and also decides,
            // below, that no message is sent.
            var testOtp = testMobList.Any(x => x.Equals(request.MobileNumber)) || testMobList.Contains("*") ? ConfigurationManager.AppSettings["OTP_TEST"] : string.Empty;

            var validity = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_VALIDITY"]);

            // Deactivation runs before creation, so it cannot reach the code created on the next
            // line.
            _repo.DeactivateOtps(request.CountryCode, request.MobileNumber);

            var otpDetails = _repo.CreateOTP(request.CountryCode, request.MobileNumber, validity, testOtp);

            var countryCodeWithMobile = request.CountryCode + request.MobileNumber;
           
            // Test numbers skip the send entirely and still get the success response.
            if (string.IsNullOrEmpty(testOtp))
            {
                var payload = BuildOtpWhatsappPayload(countryCodeWithMobile, otpDetails.Otp);
                if (!SendMessage(payload))
                {
                    response.Message = "OTP could not be sent.";
                    return response;
                }
            }

            response.Status = ResponseStatus.Success;
            response.Message = "OTP sent successfully.";

            return response;
        }

        /// <summary>
        /// Exchanges a valid OTP for a login token, creating the user on first use and linking them
        /// to the organisation, company, categories, site, roles and training batches. Validation
        /// failures return before any write, and every exception becomes a generic Error response.
        /// </summary>
        public async System.Threading.Tasks.Task<BaseResponse> PwaOtpVerificationAsync(PwaOtpVerificationDTO pwaOtpVerification)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            System.Data.IDbTransaction transaction = null;

            try
            {
                // Trimmed the same way as in SendOtpToUser, so the OTP lookup and the user lookup
                // match the stored number.
                pwaOtpVerification.MobileNumber = pwaOtpVerification.MobileNumber.TrimStart('0');

                // This instance is replaced by the out argument of IsValidOtp.
                var otp = new OtpDBO();
                // An empty message means the code exists and has not expired. otp is then set and
                // its Id is used at the end to deactivate it.
                var errorMessage = IsValidOtp(pwaOtpVerification, out otp);

                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    response.Message = errorMessage;
                    return response;
                }

                TaltetorRepo taltetorRepo = new TaltetorRepo(this._connectionString);
                // The Setup module's id selects which page-flag entry holds the category mapping
                // setting.
                int setupModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Setup");

                var organistionRepo = new OrganisationRepo(_conn);
                OrganisationPreferences organisationPreferences = await organistionRepo.GetOrganisationPreferences(pwaOtpVerification.OrgId);
                // PageFlags is parsed as a JSON array of objects, each with a mimetoModuleId and
                // optional flags.
                var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

                bool IsDivisionMapping = false;

                // Convert.ToInt32 accepts the number as JSON.NET returns it, for example a long 7
                // matches setupModuleId 7.
                var modulePageFlag = pageFlagsList.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == setupModuleId);
                if (modulePageFlag != null && modulePageFlag.ContainsKey("MapSiteRelatedCategoriesToUser"))
                {
                    // The value goes through ToString, so a JSON true ("True") or a string "true"
                    // both parse. Any other value, or a missing key, leaves the mapping off.
                    if (bool.TryParse(modulePageFlag["MapSiteRelatedCategoriesToUser"].ToString(), out bool mapSite))
                    {
                        IsDivisionMapping = mapSite;
                    }
                }

                // Check whether existing user
                var existingUser = _repo.GetUserByMobileNumberAndCountrycode(pwaOtpVerification.MobileNumber, pwaOtpVerification.CountryCode);
                // An existing user is matched on trimmed number plus country code. The flag steers
                // CreateUser and CreateUserOrganisation.
                pwaOtpVerification.IsExistingUser = existingUser != null ? true : false;

                // With mapping on, the categories are every division of the chosen site. Otherwise
                // they are the organisation's categories.
                pwaOtpVerification.CategoryIds = IsDivisionMapping
                   ? new DivisionsRepo(_conn).GetDivisionsBySiteId(pwaOtpVerification.SiteId, pwaOtpVerification.OrgId).Select(division => division.DivisionId.Value).ToList()
                   : _repo.GetCategoryIdByOrgId(pwaOtpVerification.OrgId);

                // The organisation's role ids are stored on the request for
                // HandleMimetoRoleAddition and the batch lookup to read.
                pwaOtpVerification.RoleId = _repo.GetMimetoRoleIdByOrgId(pwaOtpVerification.OrgId);

                // check category id valid for the site
                if (!IsValidDivision(pwaOtpVerification))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category is not part of given site.";
                    return response;
                }

                // The connection is opened only after all checks, so an early return has no
                // transaction to dispose and the finally does not close the connection.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // create user
                var user = CreateUser(pwaOtpVerification);

                // CreateUser returns a UserDBO without an Id for an existing user, so the Id is
                // taken from the earlier lookup. A new user already has its inserted Id.
                if (user != null)
                {
                    if (!user.Id.HasValue)
                    {
                        user.Id = existingUser.Id;
                    }
                }

                // create user organisation
                CreateUserOrganisation(pwaOtpVerification, user.Id.Value);

                // handle company mapping
                HandleCompanyMapping(pwaOtpVerification, user.Id.Value);

                // link user to divisions
                LinkUserToDivision(pwaOtpVerification.CategoryIds, user.Id.Value);

                // link user to site
                LinkUserToSite(pwaOtpVerification.SiteId, user.Id.Value);

                // Add mimeto role in mimeto roles if not exist
                HandleMimetoRoleAddition(user, pwaOtpVerification);

                // link user to type of observation
                LinkAssetTypeToUser(user, pwaOtpVerification);

                // Any exception before this reaches the catch, and the finally disposes the
                // transaction without it having been committed.
                transaction.Commit();

                // Batch linking runs after commit. If it throws, the response becomes the generic
                // error although the user rows were already committed.
                await LinkUserToBatchAsync(pwaOtpVerification, user.Id.Value).ConfigureAwait(false);

                var salt = AppConfig.Get("JWT_SALT");
                var validity = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);

                var roles = _repo.GetOrgRolesByUserId(user.Id.Value);

                // The token carries the user id, the configured validity, the salt, the user's
                // organisation roles as JSON and a fresh GUID.
                var jwt = JWTHelper.GenerateToken(user.Id.Value, validity, salt, JsonConvert.SerializeObject(roles), Guid.NewGuid().ToString(), false, false);
                // The OTP is deactivated only after every earlier step succeeds, so a failed
                // attempt leaves the same code usable until it expires.
                _repo.DeactivateOTP(otp.Id.Value);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    Login = new LoginResponse
                    {
                        UserId = user.Id,
                        Token = jwt
                    }
                };
            }
            catch (Exception ex)
            {
                // Exception details go only to the log. The caller sees one fixed message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(PwaOtpVerificationAsync));
            }
            finally
            {
                // The connection is closed only when a transaction was started, which means Open
                // had succeeded.
                transaction?.Dispose();
                if (transaction != null)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Returns an error message, or an empty string when the code is usable. otp is null only
        /// in the not-found case.
        /// </summary>
        private string IsValidOtp(PwaOtpVerificationDTO dto, out OtpDBO otp)
        {
            var message = string.Empty;

            otp = _repo.GetOTPDetails(dto.CountryCode, dto.MobileNumber, dto.Otp);

            if (otp == null)
            {
                message = "No record found with given details.";
            }
            else if (DateTime.UtcNow > otp.ExpiryTime.Value)
            {
                _repo.DeactivateOTP(otp.Id.Value);
                message = "OTP has expired.";
            }

            return message;
        }

        /// <summary>
        /// Passes when the site has no divisions. Otherwise at least one category must be a
        /// division of the site, for example site {3,4} with categories {4,9} passes and {8,9}
        /// fails. When mapping is on, the categories come from this same site lookup, so the check
        /// passes.
        /// </summary>
        private bool IsValidDivision(PwaOtpVerificationDTO dto)
        {
            var divisions = new DivisionsRepo(_conn).GetDivisionsBySiteId(dto.SiteId, dto.OrgId);

            if (!divisions.Any())
            {
                return true;
            }

            return dto.CategoryIds.Any(catId => divisions.Select(d => d.DivisionId).Contains(catId));
        }

        private UserDBO CreateUser(PwaOtpVerificationDTO dto)
        {
            // Existing users are not modified, and the empty object signals the caller to use the
            // looked-up Id.
            if (dto.IsExistingUser)
            {
                return new UserDBO();
            }
            var countryId = _repo.GetCountryIdByCountryCode(dto.CountryCode);

            var user = new UserDBO
            {
                MobileNumber = dto.MobileNumber,
                CountryId = countryId,
                CountryCode = dto.CountryCode,
                FirstName = dto.FirstName,
                LastName = dto.LastName,
                DisplayName = dto.FirstName + " " + dto.LastName,
            };

            user.Id = _repo.InsertUser(user);

            return user;
        }

        private void CreateUserOrganisation(PwaOtpVerificationDTO dto, int userId)
        {
            var userOrg = _repo.GetUserOrganisation(userId, dto.OrgId);

            // Only an existing user who already belongs to the organisation is skipped. A new user
            // is always inserted, as is an existing user joining another organisation.
            if (dto.IsExistingUser && userOrg != null)
            {
                return;
            }

            // Self-onboarded users start as Role.User with Pending verification and the PWA
            // self-onboarding source.
            var incUserOrg = new UserOrganisationDBO
            {
                OrganisationId = dto.OrgId,
                UserId = userId,
                Role = Role.User,
                UserType = dto.UserType,
                VerificationStatus = VerificationStatus.Pending,
                UserCreationSource = UserCreationSource.PwaAppSelfOnboarding,
                IsActive = true
            };

            _repo.InsertUserOrganisation(incUserOrg);
        }

        /// <summary>
        /// A company name takes priority over any CompanyId sent in the request. The resolved id is
        /// written back to the request before the user-company link is made.
        /// </summary>
        private void HandleCompanyMapping(PwaOtpVerificationDTO dto, int userId)
        {
            var repo = new PtwRepo(_conn);

            if (!string.IsNullOrWhiteSpace(dto.CompanyName))
            {
                // A result of 0 means the organisation has no "Others" company type yet, so one is
                // created with the new user as creator.
                var companyTypeId = repo.GetOthersCompanyTypeId(dto.OrgId);
                if (companyTypeId == 0)
                {
                    companyTypeId = new PtwRepo(_conn).CreateDefaultCompanyTypeForOrganisation(dto.OrgId, "Others", userId);
                }
                // An existing company of that name in the organisation is reused, so repeated
                // sign-ups with one name share a company.
                var existingCompany = repo.GetCompanyIdByCompanyName(dto.CompanyName, dto.OrgId);
                if (existingCompany == null)
                {
                    var company = new CompanyDTO
                    {
                        CompanyName = dto.CompanyName,
                        CompanyShortCode = CreateShortCode(dto.CompanyName),
                        CreatedBy = userId,
                        UpdatedBy = userId,
                        OrganisationId = dto.OrgId,
                        CompanyTypeId = companyTypeId
                    };

                    dto.CompanyId = repo.CreateCompany(company);
                }
                else
                {
                    dto.CompanyId = existingCompany.Id;
                }
            }

            if (dto.CompanyId.HasValue)
            {
                // The lookup takes the organisation and user. An existing row is repointed to the
                // new company rather than a second row being added.
                var userCompany = repo.GetPtwUserCompanyByUserIdAndCompanyId(dto.OrgId, userId);

                if (userCompany == null)
                {
                    userCompany = new PTWUserCompanyDBO
                    {
                        UserId = userId,
                        CompanyId = dto.CompanyId,
                        OrganisationId = dto.OrgId
                    };
                    repo.InsertInPtwUserCompany(userCompany);
                }
                else
                {
                    userCompany.CompanyId = dto.CompanyId;
                    repo.UpdateCompanyRecord(userCompany);
                }
            }
        }

        /// <summary>
        /// Inserts only the categories the user lacks, for example categories {1,2,3} with existing
        /// {2} insert {1,3}. An empty result makes no insert call.
        /// </summary>
        private void LinkUserToDivision(List<int> categoryIds, int userId)
        {
            var divisionRepo = new DivisionsRepo(_conn);

            var existingDivIds = divisionRepo.GetUserDivisionIdsForUserId(userId, categoryIds);

            var divisionIds = categoryIds.Except(existingDivIds).ToList();

            if (divisionIds.Any())
            {
                divisionRepo.CreateDivisionFieldStaffForUserIdAndDivisionIds(userId, divisionIds, 1);
            }
        }

        /// <summary>
        /// Inserts the site link only when the user has none for that site, so repeated
        /// verification adds no duplicate.
        /// </summary>
        private void LinkUserToSite(int siteId, int userId)
        {
            var incSite = _repo.GetIncidentSiteByUserIdAndLocationId(userId, siteId);
            if (incSite == null)
            {
                _repo.InsertIncidentSites(siteId, userId);
            }
        }

        /// <summary>
        /// Adds the user to the default batches matched by organisation, site, role ids and user
        /// type. Batches already held are skipped, for example defaults {10,11,12} with existing
        /// {11} add 10 and 12.
        /// </summary>
        private async Task LinkUserToBatchAsync(PwaOtpVerificationDTO verificationDTO, int userId)
        {
            var coursesRepo = new CoursesRepo(_conn);

            var batches = await coursesRepo.GetDefaultCourseBatchesForPwa(verificationDTO.OrgId, verificationDTO.SiteId,verificationDTO.RoleId, verificationDTO.UserType).ConfigureAwait(false);

            if (batches is null || !batches.Any())
            {
                LogInfo($"No Associated Batches found for PWA User with Id: {userId}, Stopping Batch & User Association");
                return;
            }

            var existingBatchIds = coursesRepo.GetUserBatchIds(userId);

            var newBatches = batches.Where(b => !existingBatchIds.Contains(b.TrainingBatchId)).ToList();

            if (!newBatches.Any())
            {
                LogInfo($"User {userId} already assigned to all required batches.");
                return;
            }

            var batchParticipants = new List<BatchParticipantsDBO>();

            foreach (var batch in newBatches)
            {
                // Each new participant starts NotStarted and Active, with the user as its own
                // creator and modifier.
                var participant = new BatchParticipantsDBO
                {
                    BatchId = batch.TrainingBatchId,
                    UserId = userId,
                    ParticipantCourseStatus = ParticipantCourseStatus.NotStarted.ToString(),
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                };

                batchParticipants.Add(participant);
            }
            if (batchParticipants.Any())
            {
                coursesRepo.BulkAddBatchParticipants(batchParticipants);
                LogInfo($"PWA User with Id: {userId}Associated with {batchParticipants.Count} Batches.");
            }

            return;
        }

        /// <summary>
        /// Gives the user the organisation's role ids only when they hold no role in that
        /// organisation yet. A user with any role there keeps their roles unchanged.
        /// </summary>
        private void HandleMimetoRoleAddition(UserDBO user, PwaOtpVerificationDTO pwaOtpVerification)
        {
            var existingUserRoles = _repo.GetUserMimetoRoleByUserIdOrgId(user.Id.Value, pwaOtpVerification.OrgId);

            if (existingUserRoles.Any())
            {
                // PWA User already have Role record in default role table for current org.
                return;
            }

            // With no existing roles, each id in RoleId becomes one row, inserted in a single
            // batch call.
            var newUserMimetoAdditionList = new List<UserMimetoRoleDBO>();
            var deleteUserMimetoRole = new List<int>();

            foreach (var mimetoRoleId in pwaOtpVerification.RoleId)
            {
                if (existingUserRoles.FirstOrDefault(x => x.MimetoRoleId == mimetoRoleId) is null)
                {
                    newUserMimetoAdditionList.Add(
                        new UserMimetoRoleDBO()
                        {
                            UserId = user.Id,
                            MimetoRoleId = mimetoRoleId,
                            OrgId = pwaOtpVerification.OrgId
                        });
                }
            }

            if (newUserMimetoAdditionList.Any())
            {
                _repo.BatchInsertUserMimetoRoles(newUserMimetoAdditionList);
            }

            foreach (var role in existingUserRoles)
            {
                if (!pwaOtpVerification.RoleId.Contains(role.MimetoRoleId.Value))
                {
                    deleteUserMimetoRole.Add(role.Id.Value);
                }
            }


            if (deleteUserMimetoRole.Any())
            {
                _repo.BatchDeleteUserMimetoRoles(deleteUserMimetoRole);
            }

            // The role ids are set on the user object that LinkAssetTypeToUser receives next.
            user.MimetoRoleId = pwaOtpVerification.RoleId;
        }

        #region Get Keywords

        /// <summary>
        /// Returns a group as the dictionary key followed by its listed modules. A null or empty
        /// input, or no match, gives an empty list.
        /// </summary>
        public List<string> GetModuleNamesIncludingKeyAndValues(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new List<string>();
            }

            var moduleDict = ExtendedModuleHelper.GetExtendedModules();

            // A key match wins first and uses the dictionary's own key comparison. An entry whose
            // value is null is not returned here and falls through to the value search.
            if (moduleDict.TryGetValue(input, out var directModules) && directModules != null)
            {
                var result = new List<string> { input };
                result.AddRange(directModules);
                return result;
            }

            // Otherwise the first entry listing the input, ignoring case, is returned. For
            // example, with key "K" listing ["a","b"], input "B" gives ["K","a","b"].
            foreach (var entry in moduleDict)
            {
                if (entry.Value != null && entry.Value.Any(module => string.Equals(module, input, StringComparison.OrdinalIgnoreCase)))
                {
                    var result = new List<string> { entry.Key };
                    result.AddRange(entry.Value);
                    return result;
                }
            }

            return new List<string>();
        }       
        #endregion
        #endregion

        /// <summary>
        /// Keeps at most one dashboard per user and organisation through this path: it inserts when
        /// none exists and otherwise overwrites its name and preference. The success message is the
        /// same in both cases.
        /// </summary>
        public async Task<BaseResponse> CreateDashboard(int orgId, int userId, DashboardDTO dashboardDto)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Only the logged-in user may modify their own dashboard.
                if (userId != _currentUserDetails.CurentUserId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid action.";
                    return response;
                }

                UserDashboardDBO currentUserDashboard = new UserDashboardDBO();

                // The lookup is by organisation and user, not by dashboard id, which makes this
                // call an upsert.
                UserDashboardDBO existingDashboard = await _repo.GetUserDashboardByOrgIdAndUserId(orgId, userId);
                if (existingDashboard == null)
                {
                    currentUserDashboard = new UserDashboardDBO
                    {
                        UserId = userId,
                        OrganisationId = orgId,
                        DashboardName = dashboardDto.DashboardName,
                        DashboardPreference = dashboardDto.DashboardPreference,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        Status = RecordStatus.Active
                    };

                    var id = await _repo.CreateDashboard(currentUserDashboard);
                    // The returned id is copied onto the object so the response carries it.
                    currentUserDashboard.Id = id;
                }
                else
                {
                    currentUserDashboard = existingDashboard;

                    existingDashboard.DashboardPreference = dashboardDto.DashboardPreference;
                    existingDashboard.ModifiedOn = DateTime.UtcNow;
                    existingDashboard.ModifiedBy = _currentUserDetails.CurentUserId;
                    existingDashboard.DashboardName = dashboardDto.DashboardName;
                    await _repo.UpdateDashboard(existingDashboard);
                }

                response.Data = new { dashboard = currentUserDashboard };
                response.Message = "User dashboard record created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateDashboard));
            }
            return response;
        }

        /// <summary>
        /// Only the owner can update. A missing dashboard and one owned by someone else give the
        /// same not-found message, with status left at Fail.
        /// </summary>
        public async Task<BaseResponse> UpdateDashboard(int orgId, int userId, int dashboardId, DashboardDTO dashboardDto)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Only the logged-in user may modify their own dashboard.
                if (userId != _currentUserDetails.CurentUserId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid action.";
                    return response;
                }

                var existingDashboard = await _repo.GetDashboardById(orgId, dashboardId);

                if (existingDashboard == null || existingDashboard.UserId != userId)
                {
                    response.Message = "User Dashboard record not found for the given ID.";
                }
                else
                {
                    // Only these fields are set. Creation fields and Status are not carried from
                    // the stored row.
                    var dashboardDBO = new UserDashboardDBO
                    {
                        Id = dashboardId,
                        OrganisationId = orgId,
                        UserId = userId,
                        DashboardName = dashboardDto.DashboardName,
                        DashboardPreference = dashboardDto.DashboardPreference,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId
                    };

                    await _repo.UpdateDashboard(dashboardDBO);

                    // The row is read again after the update, so the response shows what was
                    // stored.
                    var updatedDashboard = await _repo.GetDashboardById(orgId, dashboardId);

                    response.Data = new { updatedDashboard };
                    response.Status = ResponseStatus.Success;
                }

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateDashboard));
            }
            return response;
        }

        /// <summary>
        /// Returns the dashboard only to its owner. Another user's id gives the same not-found
        /// reply as a missing record, with status Fail.
        /// </summary>
        public async Task<BaseResponse> GetDashboard(int orgId, int userId, int dashboardId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Only the logged-in user may read their own dashboard.
                if (userId != _currentUserDetails.CurentUserId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid action.";
                    return response;
                }

                var dashboard = await _repo.GetDashboardById(orgId, dashboardId);

                if (dashboard == null || dashboard.UserId != userId)
                {
                    response.Message = "User Dashboard record not found for the given ID.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = dashboard;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetDashboard));
            }

            return response;
        }
    }
}
