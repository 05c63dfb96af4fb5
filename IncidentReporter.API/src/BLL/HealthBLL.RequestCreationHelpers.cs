/*
 * Helpers that fill in a health request's patient company and contractor user, and that read
 * per-organisation settings while a health record is created or its incident updated. The company
 * helpers work on the request in place: they resolve or create a company from
 * `UserDetails.CompanyName`, set `PatientCompanyId` and `PatientCompany`, and link the request's
 * site to that company. `CreateNewUser` and then `LinkUserToOrganisationAndCompany` need
 * `PatientId` and `PatientCompanyId` set before the link step runs. The settings helpers each read
 * the organisation's `PageFlags` JSON, which is an array of objects, and use the first object that
 * holds a given key. Every repository is built on the shared `_conn`.
 */
using AutoMapper;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class HealthBLL : BaseBLL
    {
        /// <summary>
        /// Resolves the patient's company when only a name was supplied: it looks the trimmed name
        /// up within the organisation, and if no company matches it creates one, then writes the id
        /// and name back onto the request. When an id is already present it only fills in a missing
        /// name. If there is neither an id nor a non-blank name, the request is left unchanged and
        /// `PatientCompanyId` stays null.
        /// </summary>
        private void EnsureCompany(CreateHealthRequestDTO request, ContractorRepo contractorRepo)
        {
            if (!request.PatientCompanyId.HasValue)
            {
                if (!string.IsNullOrWhiteSpace(request.UserDetails?.CompanyName))
                {
                    // Trimming here means both the lookup and any new record use the same name, so
                    // " Acme " and "Acme" resolve to one company.
                    var companyName = request.UserDetails.CompanyName.Trim();

                    // Check if company exists
                    int? existingCompanyId = contractorRepo.GetCompanyIdByName(companyName, request.OrganisationId);

                    if (existingCompanyId.HasValue)
                    {
                        // Company found → use it
                        request.PatientCompanyId = existingCompanyId.Value;
                        request.PatientCompany = companyName;

                        // A positive `SiteId` links the site to the company. The caller blocks on
                        // the async repository call because this method is synchronous, and any
                        // exception surfaces unwrapped through `GetResult`.
                        if (request.SiteId > 0)
                        {
                            contractorRepo
                                .InsertSiteIdsForCompanyAsync(existingCompanyId.Value, new List<int> { request.SiteId })
                                .GetAwaiter()
                                .GetResult();
                        }

                        // Returning here skips the creation branch below, so an existing company
                        // is never duplicated.
                        return;
                    }

                    // Create new company
                    int companyTypeId = GetValidCompanyTypeId(null, request.OrganisationId);
                    // The type id comes from the organisation's first company type, because `null`
                    // is passed as the requested type. If that lookup fails, the exception from
                    // `GetValidCompanyTypeId` stops the whole method before any record is written.
                    var company = new CompanyDBO
                    {
                        CompanyName = companyName,
                        CompanyShortCode = BuildCompanyShortCode(companyName),
                        CompanyTypeId = companyTypeId,
                        OrganisationId = request.OrganisationId,
                        IsActive = 1,
                        Status = (int)RecordStatus.Active,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        UpdatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        UpdatedOn = DateTime.UtcNow
                    };

                    // The new id and the name are copied onto the request, so later steps such as
                    // user linking can read `PatientCompanyId.Value`.
                    int newCompanyId = contractorRepo.CreateCompanyRecord(company);

                    request.PatientCompanyId = newCompanyId;
                    request.PatientCompany = company.CompanyName;

                    if (request.SiteId > 0)
                    {
                        contractorRepo
                            .InsertSiteIdsForCompanyAsync(newCompanyId, new List<int> { request.SiteId })
                            .GetAwaiter()
                            .GetResult();
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(request.PatientCompany))
            {
                // An id was supplied without a name, so the display name is loaded for that id
                // within the organisation.
                request.PatientCompany = _repo.GetCompanyNameById(request.PatientCompanyId.Value, request.OrganisationId);
            }
        }
        /// <summary>
        /// Builds an active contractor user from the request's `UserDetails` and returns the value
        /// `InsertUser` gives back. When `UserDetails` is null, every text field is null,
        /// `CountryId` is 0 and `DisplayName` is "". The trim keeps a missing last name from
        /// leaving a trailing space: "Ann" plus null gives "Ann".
        /// </summary>
        private int CreateNewUser(CreateHealthRequestDTO request, UsersRepo usersRepo)
        {
            var user = new UserDBO
            {
                FirstName = request.UserDetails?.FirstName,
                LastName = request.UserDetails?.LastName,
                DisplayName = $"{request.UserDetails?.FirstName} {request.UserDetails?.LastName}".Trim(),
                MobileNumber = request.UserDetails?.MobileNumber,
                CountryCode = request.UserDetails?.CountryCode,
                CountryId = request.UserDetails?.CountryId ?? 0,
                Role = Role.Contractor,
                Status = RecordStatus.Active
            };
            return usersRepo.InsertUser(user);
        }

        /// <summary>
        /// Links the patient to the organisation as a verified contractor that is not a portal
        /// user, then maps the patient to the company. `PatientId` and `PatientCompanyId` must both
        /// hold values before this is called, because both are read with `.Value`.
        /// </summary>
        private void LinkUserToOrganisationAndCompany(CreateHealthRequestDTO request, UsersRepo usersRepo, ContractorRepo contractorRepo)
        {
            var userOrg = new UserOrganisationDBO
            {
                UserId = request.PatientId.Value,
                OrganisationId = request.OrganisationId,
                Role = Role.Contractor,
                VerificationStatus = VerificationStatus.Verified,
                UserCreationSource = UserCreationSource.HealthModule,
                IsPortalUser = false,
                UserType = UserType.Contractor,
                IsActive = true
            };
            // The organisation membership is inserted before the company mapping, and both use the
            // same `PatientId`.
            usersRepo.InsertUserOrganisation(userOrg);

            contractorRepo.InsertUserCompanyMapping(request.PatientId.Value, request.OrganisationId, request.PatientCompanyId.Value);
            // Fills in a missing company name after the mapping, so later steps that show
            // `PatientCompany` have text to display.
            if (request.PatientCompanyId.HasValue && string.IsNullOrWhiteSpace(request.PatientCompany))
            {
                request.PatientCompany = _repo.GetCompanyNameById(request.PatientCompanyId.Value, request.OrganisationId);
            }
        }

        /// <summary>
        /// Does the same job as `EnsureCompany`, but checks the existing-id case first. With an id
        /// it only fills a blank name; without one it finds or creates the company by its trimmed
        /// name and links the site.
        /// </summary>
        private void EnsureCompanyForExistingUser(CreateHealthRequestDTO request, ContractorRepo contractorRepo)
        {
            if (request.PatientCompanyId.HasValue)
            {
                if (string.IsNullOrWhiteSpace(request.PatientCompany))
                    request.PatientCompany = _repo.GetCompanyNameById(request.PatientCompanyId.Value, request.OrganisationId);
                return;
            }

            // If both the id and the name are missing, the method ends with no company, and the
            // request keeps a null `PatientCompanyId`.
            if (!string.IsNullOrWhiteSpace(request.UserDetails?.CompanyName))
            {
                var companyName = request.UserDetails.CompanyName.Trim();

                int? existingCompanyId = contractorRepo.GetCompanyIdByName(companyName, request.OrganisationId);

                // A name match inside the organisation is reused. Its site link is still
                // attempted, so a repeated request sends the same link again.
                if (existingCompanyId.HasValue)
                {
                    request.PatientCompanyId = existingCompanyId.Value;
                    request.PatientCompany = companyName;

                    if (request.SiteId > 0)
                    {
                        contractorRepo
                            .InsertSiteIdsForCompanyAsync(existingCompanyId.Value, new List<int> { request.SiteId })
                            .GetAwaiter()
                            .GetResult();
                    }
                    return;
                }

                // This builds the same company record as `EnsureCompany`: an active status, the
                // current user as creator and updater, and UTC timestamps.
                int companyTypeId = GetValidCompanyTypeId(null, request.OrganisationId);
                var company = new CompanyDBO
                {
                    CompanyName = companyName,
                    CompanyShortCode = BuildCompanyShortCode(companyName),
                    CompanyTypeId = companyTypeId,
                    OrganisationId = request.OrganisationId,
                    IsActive = 1,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    UpdatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    UpdatedOn = DateTime.UtcNow
                };

                // The id returned by the repository becomes the request's company id, so the
                // callers' later `.Value` reads succeed.
                int newCompanyId = contractorRepo.CreateCompanyRecord(company);
                request.PatientCompanyId = newCompanyId;
                request.PatientCompany = company.CompanyName;

                if (request.SiteId > 0)
                {
                    contractorRepo
                        .InsertSiteIdsForCompanyAsync(newCompanyId, new List<int> { request.SiteId })
                        .GetAwaiter()
                        .GetResult();
                }
            }
        }
        /// <summary>
        /// Derives a short code of at most four characters from the company name. Blank input gives
        /// null. For example, " acme ltd " becomes "ACME LTD" and then "ACME", while "Bo" becomes
        /// "BO".
        /// </summary>
        private static string BuildCompanyShortCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            var normalized = name.Trim().ToUpperInvariant();

            // Taking the length after trimming keeps leading spaces from eating into the four
            // characters.
            return normalized.Length <= 4
                ? normalized
                : normalized.Substring(0, 4);
        }

        /// <summary>
        /// Returns the requested type id when it is positive. Otherwise it uses the organisation's
        /// first company type from the database.
        /// </summary>
        private int GetValidCompanyTypeId(int? requestedTypeId, int orgId)
        {
            var contractorRepo = new ContractorRepo(_conn);

            // Any failure in this block is logged and replaced by one generic exception, including
            // the "none found" case thrown inside it. Callers therefore see only the generic
            // message, and the detail is kept in the log.
            try
            {
                // If CompanyTypeId is provided and valid, use it
                if (requestedTypeId.HasValue && requestedTypeId.Value > 0)
                    return requestedTypeId.Value;

                // Otherwise, fetch the first CompanyTypeId of the organisation from DB
                int? companyTypeId = contractorRepo.GetFirstCompanyTypeIdByOrgId(orgId);

                // A null or non-positive id from the lookup counts as no usable type.
                if (companyTypeId.HasValue && companyTypeId.Value > 0)
                    return companyTypeId.Value;

                throw new Exception("CompanyTypeId is missing and no active company types found for the organisation.");
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetValidCompanyTypeId");
                throw new Exception("Unable to determine a valid Company Type for the organisation.");
            }
        }

        /// <summary>
        /// Decides whether a contractor user should be created automatically. The result is true
        /// only when the request's category is listed under `AllowedUserCreationOnHealthTypeId` in
        /// the page flags and the patient is external. Missing preferences, empty flags or a
        /// missing key all give false.
        /// </summary>
        private async Task<bool> ShouldAutoCreateContractorUserAsync(CreateHealthRequestDTO request)
        {
            // Fetch configuration from DB
            var organisationRepo = new OrganisationRepo(_conn);
            var orgPref = await organisationRepo.GetOrganisationPreferences(request.OrganisationId);
            if (orgPref == null || string.IsNullOrWhiteSpace(orgPref.PageFlags))
                return false;

            // The page flags must be a JSON array of objects. Invalid JSON throws here rather than
            // returning false.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPref.PageFlags);
            if (pageFlags == null || !pageFlags.Any())
                return false;

            // Only the first object that holds the key is read, so later duplicates of the key are
            // ignored.
            var healthAutoCreate = pageFlags.FirstOrDefault(p => p.ContainsKey("AllowedUserCreationOnHealthTypeId"));
            if (healthAutoCreate == null || healthAutoCreate["AllowedUserCreationOnHealthTypeId"] == null)
                return false;

            // The value must be a JSON array of integers and is re-parsed from its text form. For
            // example, with `[3,5]`, an external patient in category 5 gives true, while category
            // 4 gives false.
            var allowedCategoryIds = new List<int>(
                JArray.Parse(healthAutoCreate["AllowedUserCreationOnHealthTypeId"].ToString())
                      .Select(id => (int)id)
            );

            // Only auto-create if:
            // - CategoryId is in the dynamic list
            // - Report type is External
            return allowedCategoryIds.Contains(request.CategoryId) && request.PatientType == PatientType.External;
        }

        /// <summary>
        /// Adds an incident-site row for the user and location only when the lookup finds none, so
        /// calling it twice with the same pair inserts at most one row from these calls.
        /// </summary>
        private void EnsureIncidentSiteMapping(int userId, int incidentLocationId)
        {
            var usersRepo = new UsersRepo(_conn);

            var linked = usersRepo.GetIncidentSiteByUserIdAndLocationId(userId, incidentLocationId);
            if (linked == null)
            {
                usersRepo.InsertIncidentSites(incidentLocationId, userId);
            }
        }
        /// <summary>
        /// Rewrites an existing incident from a health request and returns the same incident id it
        /// was given. It keeps the stored category, treatment, status and incident time. It takes
        /// the site, department, supervisor and checks from the request, sets the reporter to
        /// `userId`, and sets the description to "".
        /// </summary>
        private async Task<int> UpdateIncidentFromHealthAsync(CreateHealthRequestDTO request, int userId, int existingIncidentId, MySqlTransaction transaction)
        {
            var incidentRepo = new IncidentManagementRepo(_conn);

            // The stored incident is needed because the category id and the other preserved fields
            // come from it rather than from the request.
            var incidentDetails = await incidentRepo.GetIncidentByIdAsync(existingIncidentId, request.OrganisationId);

            var category = await new IncidentManagementRepo(_conn)
                            .GetIncidentCategoryById(request.OrganisationId, incidentDetails.CategoryId)
                            .ConfigureAwait(false);
            IncidentCheckConfig incidentCheckConfig = null;
            // A blank configuration leaves `incidentCheckConfig` null.
            if (!string.IsNullOrWhiteSpace(category.ConfigurationJson))
            {
                incidentCheckConfig = JsonConvert.DeserializeObject<IncidentCheckConfig>(category.ConfigurationJson);
            }

            // ---------- Map Health Checks → Incident Checks ----------
            string healthCheckName;
            // Health checks are converted into incident checks, and the helper also passes back a
            // check name through `healthCheckName`.
            var incidentChecks = MapHealthChecksToIncidentChecks(request, out healthCheckName);
            var incidentDescription = "";

            // The existing process links are soft-deleted first, so afterwards the incident
            // carries exactly the links listed in `ProcessListIds`. A null or empty list leaves it
            // with none active.
            await incidentRepo.SoftDeleteIncidentManagementIncidentProcessesAsync(existingIncidentId, _currentUserDetails.CurentUserId).ConfigureAwait(false);

            if (request.ProcessListIds != null && request.ProcessListIds.Any())
            {
                var incidentProcesses = new List<IncidentManagementIncidentProcessDBO>();

                foreach (var processListId in request.ProcessListIds)
                {
                    var processMapping = new IncidentManagementIncidentProcessDBO
                    {
                        IncidentId = existingIncidentId,
                        ProcessListId = processListId,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        Status = RecordStatus.Active
                    };

                    incidentProcesses.Add(processMapping);
                }

                if (incidentProcesses.Any())
                {
                    await incidentRepo.InsertIncidentManagementIncidentProcessesAsync(incidentProcesses).ConfigureAwait(false);
                }
            }

            // The mapped checks are stored as a single JSON string on the incident's check row.
            var updatedIncidentChecks = new IncidentCheckDBO
            {
                IncidentManagementIncidentId = existingIncidentId,
                ChecksString = JsonConvert.SerializeObject(incidentChecks),
                ModifiedBy = _currentUserDetails.CurentUserId,
                ModifiedOn = DateTime.UtcNow
            };

            // A null `DepartmentId` is stored as 0.
            var updateIncident = new IncidentManagementIncidentDBO
            {
                Id = existingIncidentId,
                CategoryId = incidentDetails.CategoryId,
                TreatmentOfInjury = incidentDetails.TreatmentOfInjury,
                StatusId = incidentDetails.StatusId,
                OrganisationId = request.OrganisationId,
                SiteId = request.SiteId,
                DepartmentId = request.DepartmentId ?? 0,
                ReportedBy = userId,
                IncidentDateTime = incidentDetails.IncidentDateTime,
                IncidentDescription = incidentDescription,
                SupervisorId = request.SupervisorId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                ModifiedOn = DateTime.UtcNow
            };

            // ---------- Update Incident ----------
            bool incidentChecksInsertFlag = await incidentRepo.UpdateIncidentChecksAsync(updatedIncidentChecks, transaction);
            // The checks row and the incident row are both updated through the caller's
            // transaction, so they commit or roll back with the rest of the caller's work.
            bool incidentInsertFlag = await incidentRepo.UpdateIncidentAsync(updateIncident, transaction);

            return existingIncidentId;
        }

        /// <summary>
        /// Tells the client whether the current user may start a new health record. `Allow` is
        /// false only when the user holds one of the configured roles and has records in the
        /// configured draft statuses. Every normal path returns Success with an `Allow` flag; Fail
        /// comes only from an exception.
        /// </summary>
        public async Task<BaseResponse> CanCreateHealthRecord(int orgId)
        {
            // The response starts as Fail, so the catch block only has to add a message.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                int currentUserId = _currentUserDetails.CurentUserId;

                var userRoleIds = await _repo.GetMimetoRoleIdsByUserIdAsync(orgId, currentUserId);

                var organisationPreferences = await new OrganisationRepo(_conn)
                                                    .GetOrganisationPreferences(orgId);

                // With no page flags there is no draft rule to apply, so creation is allowed.
                if (organisationPreferences?.PageFlags == null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new { Allow = true };
                    return response;
                }

                // The module id for "Health" selects which page-flag entry holds the draft rule.
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");

                var draftConfig = GetDraftReminderConfig(organisationPreferences.PageFlags, mimetoModuleId);

                // The rule applies only when it lists roles and the user holds at least one of
                // them. A missing config makes `draftConfig` null and so allows creation.
                bool isApplicable =
                    draftConfig?.Roles != null &&
                    userRoleIds.Any(roleId => draftConfig.Roles.Contains(roleId));

                if (!isApplicable)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new { Allow = true };
                    return response;
                }

                // The status list from the config decides which records count as drafts.
                bool hasDraft = await new HealthRepo(_conn)
                                        .UserHasDraftHealthRecordsAsync(
                                            orgId,
                                            currentUserId,
                                            draftConfig.HealthRecordStatuses
                                        );

                if (hasDraft)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new
                    {
                        Allow = false,
                        Message =
                            "You have pending Draft Health Records. Please complete them before creating a new one."
                    };
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { Allow = true };
                return response;
            }
            catch (Exception ex)
            {
                // The error is logged, and the client gets a generic message with Fail status.
                LogError(ex, null, "CanCreateHealthRecord");
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Returns the draft-reminder settings stored under `DraftHealthRecordReminderConfig` in
        /// the entry for `moduleId`. It returns null when the JSON is blank, no entry matches, or
        /// the key is absent.
        /// </summary>
        private DraftHealthRecordReminderConfig GetDraftReminderConfig(
            string pageFlagsJson,
            int moduleId)
        {
            if (string.IsNullOrWhiteSpace(pageFlagsJson))
                return null;

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsJson);

            // Only the first entry whose mimetoModuleId matches is used. Convert.ToInt32 throws if
            // that value is not numeric, and the caller then returns Fail.
            var pref = pageFlags?.FirstOrDefault(p =>
                p.TryGetValue("mimetoModuleId", out var id) &&
                Convert.ToInt32(id) == moduleId);

            if (pref != null &&
                pref.ContainsKey("DraftHealthRecordReminderConfig"))
            {
                // The value comes back from the dictionary as an untyped JSON object. Serializing
                // it and deserializing it again turns it into the typed config.
                return JsonConvert.DeserializeObject<DraftHealthRecordReminderConfig>(
                    JsonConvert.SerializeObject(
                        pref["DraftHealthRecordReminderConfig"]));
            }

            return null;
        }
        /// <summary>
        /// Returns true only when `categoryId` is listed in the first `DepartmentInputOptional`
        /// array in the page flags. Every missing or empty setting means the department input stays
        /// mandatory.
        /// </summary>
        private async Task<bool> IsDepartmentOptionalAsync(int organisationId, int categoryId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var orgPref = await organisationRepo.GetOrganisationPreferences(organisationId);

            if (orgPref == null || string.IsNullOrWhiteSpace(orgPref.PageFlags))
                return false; // default: mandatory

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPref.PageFlags);
            if (pageFlags == null || !pageFlags.Any())
                return false;

            var healthSubmit = pageFlags.FirstOrDefault(p => p.ContainsKey("DepartmentInputOptional"));
            if (healthSubmit == null || healthSubmit["DepartmentInputOptional"] == null)
                return false;

            // For example, with `[2,7]`, category 7 gives true and category 3 gives false. A value
            // that is not a JSON array throws.
            var optionalCategoryIds = new List<int>(
                JArray.Parse(healthSubmit["DepartmentInputOptional"].ToString())
                      .Select(id => (int)id)
            );

            return optionalCategoryIds.Contains(categoryId);
        }

        /// <summary>
        /// Follows the same rules as `IsDepartmentOptionalAsync`, but reads the
        /// `ProcessInputOptional` key, so the department and process inputs can be made optional
        /// for different categories.
        /// </summary>
        private async Task<bool> IsProcessOptionalAsync(int organisationId, int categoryId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var orgPref = await organisationRepo.GetOrganisationPreferences(organisationId);

            if (orgPref == null || string.IsNullOrWhiteSpace(orgPref.PageFlags))
                return false; // default: mandatory

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPref.PageFlags);
            if (pageFlags == null || !pageFlags.Any())
                return false;

            var healthSubmit = pageFlags.FirstOrDefault(p => p.ContainsKey("ProcessInputOptional"));
            if (healthSubmit == null || healthSubmit["ProcessInputOptional"] == null)
                return false;

            var optionalCategoryIds = new List<int>(
                JArray.Parse(healthSubmit["ProcessInputOptional"].ToString())
                      .Select(id => (int)id)
            );

            return optionalCategoryIds.Contains(categoryId);
        }
        /// <summary>
        /// Returns the role ids listed under `AutoCreatedContractorMimetoRoleIds` in the first
        /// page-flag entry that holds that key. Callers get an empty list, never null, when
        /// preferences, flags or the key are missing.
        /// </summary>
        private async Task<List<int>> GetAutoCreateContractorRoleIdsAsync(int organisationId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var orgPref = await organisationRepo.GetOrganisationPreferences(organisationId);

            if (orgPref == null || string.IsNullOrWhiteSpace(orgPref.PageFlags))
                return new List<int>();

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPref.PageFlags);
            if (pageFlags == null || pageFlags.Count == 0)
                return new List<int>();

            var healthSubmit = pageFlags.FirstOrDefault(x => x.ContainsKey("AutoCreatedContractorMimetoRoleIds"));
            if (healthSubmit == null || healthSubmit["AutoCreatedContractorMimetoRoleIds"] == null)
                return new List<int>();

            // The stored value must be a JSON array of integers. For example, `[4,9]` yields a
            // list holding 4 and 9.
            return new List<int>(
                JArray.Parse(healthSubmit["AutoCreatedContractorMimetoRoleIds"].ToString())
                      .Select(id => (int)id)
            );
        }
    }
}
