/*
 * Builds one user's complete profile within an organisation for an API response, and derives which
 * module categories that user may select. GetUserOrganisation loads the base user record from
 * _repo and fills in roles, company, divisions, history, KPIs and many other related lists, using
 * _repo and several other repositories that share the same connection. It calls
 * BuildUserModuleCategorySelectionsAsync, which combines the user's module-type mappings, the
 * organisation's visible modules (parsed by ParseActiveModules), the metadata in _moduleMetaByName
 * and category configuration records. GetEscalateConfigForUser keeps only those escalation configs
 * whose divisions are all active in the organisation.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        #region GetUserOrganisation
        /// <summary>
        /// Returns a BaseResponse that stays Fail unless every step succeeds. A missing user or
        /// company returns Fail with 404 straight away, and any exception returns Error; only a
        /// full run sets Success with the populated user in Data.UserOrganisation.
        /// </summary>
        public async Task<BaseResponse> GetUserOrganisation(int userId, int orgId)
        {
            // Starting in Fail means each early return below needs to set only a message and an
            // HTTP code.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var user = await _repo.GetUserDetailsAsync(userId, orgId);

                if (user == null)
                {
                    response.Message = "User details not found for the given user and organisation.";
                    response.HttpStatusCode = 404;
                    LogError(new Exception("User details not found for the given user and organisation."), null, "GetUserOrganisation");
                    return response;
                }
                var taltetorRepo = new TaltetorRepo(_conn);
                // For each external role, privileges are fetched only when the user's organisation
                // role is not Role.NONE. That check does not depend on the loop variable, so
                // either every role is fetched or none is.
                var userMimetoRole = taltetorRepo.GetUserRoleByUserId(userId, orgId);
                if (userMimetoRole != null)
                {
                    var userOrgRole = await _repo.GetRoleOfUser(userId, orgId);
                    foreach (var role in userMimetoRole)
                    {
                        if (userOrgRole != Role.NONE)
                        {
                            // One HTTP call per role, with the role id appended to the
                            // TALTETOR_API_URL app setting. A null reply or null Data is skipped,
                            // so MimetoRole stays null if nothing comes back.
                            var responseData = await Helpers.TaltetorApiHelper.GetAsync<MimetoBaseResponse<RoleModulePrivilegeDTO>>(ConfigurationManager.AppSettings["TALTETOR_API_URL"] + $"/api/access-control/roles/{role.MimetoRoleId}");
                            if (responseData != null && responseData.Data != null)
                            {
                                if (user.MimetoRole == null)
                                {
                                    user.MimetoRole = new List<RoleModulePrivilegeDTO>();
                                }
                                user.MimetoRole.Add(responseData.Data);
                            }
                        }
                    }
                }

                //new code to include Job Designations
                var jobDesignations = await _repo.GetJobDesignations(userId, orgId);
                // A null or empty result leaves JobDesignationIds as the user-details query set
                // it.
                if (jobDesignations != null && jobDesignations.Any())
                {
                    user.JobDesignationIds = jobDesignations;
                }

                var companyId = await _repo.GetCompanyId(orgId, userId);

                // A company id of 0 counts as no company. The found user is then discarded with
                // Fail/404, and none of the later lookups run.
                if (companyId == 0)
                {
                    response.Message = "No company associated with the given organisation and user.";
                    response.HttpStatusCode = 404;
                    LogError(new Exception("No company associated with the given organisation and user."), null, "GetUserOrganisation");
                    return response;
                }

                user.CompanyId = companyId;

                var company = await _repo.GetCompanyDetails(companyId, orgId);

                // A missing company record is not a failure; CompanyName and ShortCode simply keep
                // their loaded values.
                if (company != null)
                {
                    user.CompanyName = company.CompanyName;
                    user.ShortCode = company.ShortCode;
                }
                // Role is cleared before the response goes out; RoleIds and MimetoRole take its place
                // for callers.
                user.Role = null;

                // new code to get user roleids
                user.RoleIds = await _repo.GetUserRolesByUserIdOrgId(userId, orgId);

                // companyTypeid 
                user.CompanyTypeId = await _repo.GetCompanyTypeId(userId, orgId); ;
                // get and return user-assigned division ids (DivisionId + SubDivisionId)
                var divisionsRepo = new DivisionsRepo(_conn);
                user.UserDivisions = await divisionsRepo.GetUserOrgDivisions(userId, orgId);

                user.IncidentSites = await _repo.GetIncidentSiteByUserIdOrgId(userId, orgId);
                user.ShowAllIncidents = await _repo.GetShowAllIncidentsFlag(userId, orgId);

                //userPhotos
                user.UserPhotos = await _repo.GetUserPhotosByUserId(userId);

                //user attachments
                user.UserAssociatedAttachments = await _repo.GetUserAssociatedAttachments(userId);

                //user history
                user.UserHistory = await _repo.GetUserHistoryByUserId(userId);

                // Strip the last login IP for organisations that may not view
                // it – the user-history row is still returned, but
                // LastLoginIp is blanked out.
                if (user.UserHistory != null && !CanViewLoginIp(orgId))
                {
                    user.UserHistory.LastLoginIp = null;
                }

                user.UserQrCodePath = await _repo.GetUserQrCodePath(userId, orgId);

                // QR code payload for the signed-in user, built from the
                // organisation's URL template. Only set for active users.
                if (user.IsActive == true)
                {
                    // The URL template is read for the organisation on each call, and the payload
                    // combines it with orgId and userId. Inactive users never get a payload.
                    string trainingQrTemplate = await TrainingAttendanceQrBLL.GetUrlTemplateAsync(_connectionString, orgId);
                    user.UserQrPayload = TrainingAttendanceQrBLL.CreateQrPayload(trainingQrTemplate, orgId, userId);
                }

                // Some of the following repository calls are synchronous and run inline between
                // the awaited ones.
                user.JobTypeIds = _repo.GetUserJobTypes(userId, orgId);

                var history = await _repo.GetIncidentHistoryByUserIdOrgId(orgId, userId);
                // Substituting an empty list means callers get an empty IncidentHistory rather
                // than null.
                user.IncidentHistory = history ?? new List<IncidentDBO>();

                // With no flags row, the three visibility and notification flags keep the values
                // loaded from the user details.
                var flags = _repo.GetAllUserOrganisationFlags(userId, orgId);
                if (flags != null)
                {
                    user.SeeAllPtws = flags.SeeAllPtws;
                    user.SeeAllInspections = flags.SeeAllInspections;
                    user.ReceiveAllPtwNotifications = flags.ReceiveAllPtwNotifications;
                }

                // get user escalate notification config
                user.EscalateConfig = GetEscalateConfigForUser(userId, orgId);

                // Get all user's department
                user.Departments = new InspectionsRepo(_conn).GetUserDepartments(userId, orgId);

                // Only the most recent KPI master for this user and organisation is summarised; no
                // master id means UserKPI is left unset.
                var latestKpiMasterId = _repo.GetLastKpiMasterIdForUser(userId, orgId);

                if (latestKpiMasterId.HasValue)
                {
                    var userKpisData = await _repo.GetUserKPIsByUserIdAndOrgId(userId, orgId, latestKpiMasterId.Value);

                    if (userKpisData != null && userKpisData.Any())
                    {
                        // The summary header (name, user, start and end dates) is taken from the
                        // first row. Each row becomes an item, and a null Unit marks that item
                        // IsUnitNotApplicable.
                        user.UserKPI = new UserKpiSummaryDTO
                        {
                            KpiMasterId = latestKpiMasterId.Value,
                            KpiMasterName = userKpisData.First().KpiMasterName,
                            UserId = userKpisData.First().UserId,
                            StartDate = userKpisData.First().StartDate,
                            EndDate = userKpisData.First().EndDate,
                            UserKpisList = userKpisData.Select(kpi => new UserKpiItemDTO
                            {
                                LookupId = kpi.LookupId,
                                Unit = kpi.Unit,
                                IsUnitNotApplicable = kpi.Unit == null,
                                Description = kpi.Description,
                                ExpectedNumber = kpi.ExpectedNumber,
                                AchievedNumber = kpi.AchievedNumber,
                                Rating = kpi.Rating
                            }).ToList()
                        };
                    }
                }

                user.UserMultiplePhotos = _repo.GetUserMultiplePhotos(userId);
                user.UserConsent = _repo.GetUserConsentRecord(userId);
                user.Sections = _repo.GetUserSections(userId, orgId);
                // SectionIds is null, not empty, when Sections is null.
                user.SectionIds = user.Sections?.Select(s => s.Id).ToList();
                user.ReportingManagers = _repo.GetUserReportingManagers(orgId, userId);
                user.AssetTypes = _repo.GetAssetTypesByUser(userId, orgId);
                // Only the first external role's id drives the category mappings; with no roles,
                // or a null role lookup, 0 is passed.
                int mimetoRoleId = userMimetoRole?.FirstOrDefault()?.MimetoRoleId ?? 0;
                    user.ModuleCategorySelections = await BuildUserModuleCategorySelectionsAsync(orgId, userId, mimetoRoleId)
                        .ConfigureAwait(false);

                if (user != null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData
                    {
                        UserOrganisation = user
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception from any step above ends here, including a malformed preferences
                // JSON. The message is generic, the details go only to the log, and no HTTP code
                // is set.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: "GetUserOrganisation");
            }
            return response;
        }

        /// <summary>
        /// Returns a map from module id to the categories the user may select. Modules with neither
        /// table metadata nor configuration records get no key at all.
        /// </summary>
        private async Task<Dictionary<int, List<SiteModuleTypeCategoryDto>>> BuildUserModuleCategorySelectionsAsync(
            int orgId,
            int userId,
            int mimetoRoleId)
        {
            var userMappings = _repo.GetUserModuleTypeMappingsByUserIdOrgId(
                userId,
                orgId,
                mimetoRoleId);

            // Whether the user is mapped in any module decides what "no mapping" means for the
            // others. If the user is mapped somewhere, unmapped modules are restricted to nothing;
            // if mapped nowhere, no restriction applies.
            bool hasAnyMappingAcrossAnyModule = userMappings != null
                && userMappings.Values != null
                && userMappings.Values.Any(x => x != null && x.HasAnyMapping);

            string prefsJson = _repo.GetOrganisationPreferencesJson(orgId);
            var activeModules = ParseActiveModules(prefsJson);
            var categoryConfigurationsRepo = new CategoryConfigurationsRepo(_connectionString);

            // Investigation (id 500) is appended to every result, whatever the organisation
            // preferences say.
            activeModules.Add(new ModulePreferenceDto
            {
                Id = 500,
                Name = "Investigation"
            });
           

            var finalMap = new Dictionary<int, List<SiteModuleTypeCategoryDto>>();

            foreach (var module in activeModules)
            {
                string moduleName = module.Name;

                ModuleMetaConfig moduleMeta = null;
                bool hasModuleMeta = this._moduleMetaByName.TryGetValue(moduleName, out moduleMeta);

                SiteModuleMappingResult mapping = null;

                // A module with no entry in the user's mappings gets a fresh
                // SiteModuleMappingResult, judged by its HasAnyMapping like any other.
                if (userMappings != null && userMappings.ContainsKey(module.Id))
                {
                    mapping = userMappings[module.Id];
                }
                else
                {
                    mapping = new SiteModuleMappingResult();
                }

                List<int> filterIds = null;

                bool mappingHasAnyMapping = mapping != null && mapping.HasAnyMapping;

                List<int> mappedIds = mapping?.ActiveTypeIds;

                // filterIds has three meanings: null means no filter, an empty list means nothing
                // is allowed, and a list keeps only those ids. Example: a user mapped only in
                // module 1 gets an empty list for module 2. A user with no mappings anywhere gets
                // null for every module. A mapping with no active ids also gets an empty list.
                if (!mappingHasAnyMapping)
                {
                    if (hasAnyMappingAcrossAnyModule)
                    {
                        filterIds = new List<int>();
                    }
                    else
                    {
                        filterIds = null;
                    }
                }
                else if (mappedIds == null || mappedIds.Count == 0)
                {
                    filterIds = new List<int>();
                }
                else
                {
                    filterIds = mappedIds;
                }

                var categories = new List<SiteModuleTypeCategoryDto>();

                if (hasModuleMeta)
                {
                    // A mapped id of 0 yields a single category with Id 0 instead of a query
                    // against the module's table.
                    if (mappedIds != null && mappedIds.Contains(0))
                    {
                        categories.Add(new SiteModuleTypeCategoryDto
                        {
                            Id = 0
                        });
                    }
                    else
                    {
                        // The table and column names come from the module's metadata, and
                        // filterIds is passed through unchanged, so null, empty and listed ids
                        // keep their meanings here.
                        categories = this._repo.GetCategoriesForModule(
                            orgId,
                            moduleMeta.Table,
                            moduleMeta.IdCol,
                            moduleMeta.NameCol,
                            moduleMeta.OrgCol,
                            filterIds);
                    }
                }

                // Configuration records are looked up by module name, so modules without table
                // metadata can still produce categories.
                var configurationRecords = await categoryConfigurationsRepo.GetCategoryConfigurationsByModuleNameAsync(orgId, moduleName).ConfigureAwait(false);
                if (configurationRecords != null && configurationRecords.Any())
                {
                    var filteredConfigurationRecords = configurationRecords;

                    // Null filterIds or a filter containing 0 keeps every record, and an empty
                    // filter drops them all. Otherwise only matching ids stay: filter [3, 7] over
                    // records 3, 5 and 7 keeps 3 and 7.
                    if (filterIds != null)
                    {
                        if (filterIds.Count == 0)
                        {
                            filteredConfigurationRecords = new List<CategoryConfigurationsDbo>();
                        }
                        else if (!filterIds.Contains(0))
                        {
                            filteredConfigurationRecords = configurationRecords
                                .Where(category => filterIds.Contains(category.Id))
                                .ToList();
                        }
                    }

                    var configCategories = filteredConfigurationRecords.Select(category => new SiteModuleTypeCategoryDto
                    {
                        Id = category.Id,
                        Name = category.Name
                    }).ToList();

                    // Merges table and configuration categories and drops duplicate Ids, keeping
                    // the first one. A table category therefore wins over a configuration record
                    // with the same Id.
                    categories = categories
                        .Concat(configCategories)
                        .GroupBy(category => category.Id)
                        .Select(group => group.First())
                        .ToList();
                }

                // A module that has metadata but ends up with no categories still gets an empty
                // list. This tells callers it exists, unlike a module with no key.
                if (hasModuleMeta || (configurationRecords != null && configurationRecords.Any()))
                {
                    finalMap[module.Id] = categories;
                }
            }

            return finalMap;
        }

        /// <summary>
        /// Empty or whitespace JSON gives no modules, leaving only the Investigation entry added by
        /// the caller. Otherwise only entries with IsVisible equal to 1 are kept, with Id and
        /// ModuleName carried over.
        /// </summary>
        private List<ModulePreferenceDto> ParseActiveModules(string prefsJson)
        {
            if (string.IsNullOrWhiteSpace(prefsJson))
            {
                return new List<ModulePreferenceDto>();
            }

            // Invalid JSON throws here, and the exception surfaces through GetUserOrganisation's
            // catch as an Error response.
            var allModules = JsonConvert.DeserializeObject<List<PreferenceModuleJson>>(prefsJson);

            return allModules
                .Where(m => m.IsVisible == 1)
                .Select(m => new ModulePreferenceDto
                {
                    Id = m.Id,
                    Name = m.ModuleName
                })
                .ToList();
        }

        //Get escalate notification config for the user
        private List<EscalateDBO> GetEscalateConfigForUser(int userId, int orgId)
        {
            // Escalation configs are loaded by user only, then limited to the organisation through
            // its active division ids.
            List<EscalateDBO> userEscalateConfig = _repo.GetEscalateNotificationsByUserId(userId);
            var divisionsRepo = new DivisionsRepo(_conn);
            List<int> organisationDivisionIds = divisionsRepo.GetAllActiveOrgDivisionIds(orgId);
            // A config survives only if every one of its DivisionIds is active in the
            // organisation. A config with an empty DivisionIds list passes, because All is true on
            // an empty sequence.
            return userEscalateConfig
                        .Where(config => config.DivisionIds
                            .All(id => organisationDivisionIds.Contains(id)))
                        .ToList();
        }
        #endregion
    }
}
