/*
 * Applies a dashboard edit to one organisation and returns a BaseResponse whose status is Success,
 * Fail or Error. It first checks the request: the notification time window, the address lookup and
 * short-code uniqueness. It then writes packages, organisation details, the default company name,
 * owners, module preferences and notification settings in that order. A snapshot taken before the
 * writes and another taken after them feed one audit entry. Checks that fail before the first
 * write return without saving anything, while a failure later on leaves the earlier writes in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Updates organisation dashboard using new organisation updates payload.
        /// </summary>
        public async Task<BaseResponse> UpdateDashboardDetails(OrganisationDBO organisationUpdateRequest,
            int orgId)
        {
            // Starts as Fail, so the short-code and company-name returns, which never set Status,
            // report Fail. Validation and exception paths set Error instead.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The route's orgId replaces any Id in the payload, and the package steps below
                // read Id.Value on the strength of this assignment.
                organisationUpdateRequest.Id = orgId;

                // Resolve and set the creator's email if UserId is provided
                if (organisationUpdateRequest.UserId.HasValue)
                {
                    var usersRepo = new UsersRepo(_conn);
                    var email = usersRepo.GetUserLoginEmail(organisationUpdateRequest.UserId.Value);
                    // A blank or missing login email keeps whatever Email the payload already
                    // carried.
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        organisationUpdateRequest.Email = email;
                    }
                }

                // Setup audit log entry
                var auditLog = await SetOrganisationAuditLogDetailsAsync(orgId).ConfigureAwait(false);
                // This "before" snapshot is compared with the "after" snapshot taken at the end,
                // both for the audit diff and for the package comment.
                var dashboardAuditLog = auditLog;

                // The time window is checked before anything is saved, so a bad window returns
                // Error with no changes kept.
                if (organisationUpdateRequest.NotificationTimeWindow != null &&
                    !ValidateNotificationTimeWindow(organisationUpdateRequest.NotificationTimeWindow,
                        out var errorMessage))
                {
                    response.Message = errorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Fetch existing org details
                var org = await _repo.GetOrgById(orgId);
                var orgDetails = org;

                // The comparison trims and ignores case, so "12 High St " and "12 high st" count
                // as unchanged and skip the geocoding call. Two null addresses are also equal.
                if (!string.Equals(orgDetails.Address?.Trim(), organisationUpdateRequest.Address?.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var point = GeoHelper.GetCoordinatesFromAddress(organisationUpdateRequest.Address,
                            _googleMapsApiKey);
                        // CenterText is only recomputed when the address changed; otherwise it
                        // stays as the payload sent it.
                        organisationUpdateRequest.CenterText = Utils.ConvertPointToText(point);
                    }
                    catch (Exception ex)
                    {
                        // Nothing has been written yet when this returns.
                        response.Status = ResponseStatus.Error;
                        response.Message = "Address you have provided is invalid";

                        LogError(ex, null, nameof(UpdateDashboardDetails));
                        return response;
                    }
                }

                // Falling back to the stored short code means the uniqueness check below also runs
                // against the organisation's current code.
                if (organisationUpdateRequest.OrganisationShortCode == null)
                {
                    organisationUpdateRequest.OrganisationShortCode = orgDetails.OrganisationShortCode;
                }

                // Any non-null result from the lookup is treated as a clash. The method returns
                // with the initial Fail status before any write happens.
                if (organisationUpdateRequest.OrganisationShortCode != null &&
                    _repo.GetOrganisationShortCodeIds(organisationUpdateRequest.OrganisationShortCode, orgId) != null)
                {
                    response.Message =
                        "Short code with the same name already exists. Please create a new short code";
                    return response;
                }

                // Update packages
                int totalPackageUpdateCount = 0;
                if (organisationUpdateRequest.Package != null)
                {
                    // A package with no InvoiceId is new: the insert's returned id is stored back
                    // on the package. A package with an id is updated in place together with its
                    // comments.
                    if (!organisationUpdateRequest.Package.InvoiceId.HasValue)
                    {
                        organisationUpdateRequest.Package.OrganisationId = organisationUpdateRequest.Id.Value;
                        organisationUpdateRequest.Package.InvoiceId =
                            _repo.InsertInvoiceDetails(organisationUpdateRequest.Package);
                    }
                    else
                    {
                        organisationUpdateRequest.Package.OrganisationId = organisationUpdateRequest.Id.Value;
                        totalPackageUpdateCount +=
                            _repo.UpdateInvoiceAndComments(organisationUpdateRequest.Package);
                    }

                    // Copies the package's invoice id, whether new or existing, onto the
                    // organisation before UpdateOrganisationDetails saves it.
                    organisationUpdateRequest.InvoiceId = organisationUpdateRequest.Package.InvoiceId;
                }

                // Serialize calendar config
                organisationUpdateRequest.CalendarConfigString =
                    SerializeCalendarConfig(organisationUpdateRequest.CalendarConfig);

                // Update organisation details
                _repo.UpdateOrganisationDetails(organisationUpdateRequest);

                // A rename is pushed to the organisation's default company. Because case is
                // ignored, a change that only alters letter case does not reach the company.
                if (!string.Equals(orgDetails.OrganisationName, organisationUpdateRequest.OrganisationName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    var ptwRepo = new PtwRepo(_conn);
                    var defaultCompany = _repo.GetOrganisationDefaultCompanyDetails(orgId);
                    if (defaultCompany != null)
                    {
                        // An empty company short code is sent as null.
                        var shortCode = !string.IsNullOrEmpty(defaultCompany.CompanyShortCode)
                            ? defaultCompany.CompanyShortCode
                            : null;

                        var updateCompanyDetails = new CompanyDTO
                        {
                            Id = defaultCompany.CompanyId,
                            OrganisationId = orgId,
                            CompanyName = organisationUpdateRequest.OrganisationName,
                            CompanyShortCode = shortCode
                        };

                        var companyUpdateResult = ptwRepo.UpdatePtwCompany(updateCompanyDetails);
                        // A result of zero or less counts as failure. The method then returns Fail
                        // after the organisation details and packages are already saved, and skips
                        // the owner, module, settings and audit steps.
                        if (companyUpdateResult <= 0)
                        {
                            _logger.Error("Failed to update company name. CompanyUpdateResult: {Result}",
                                companyUpdateResult);

                            response.Message = "Failed to update company name.";
                            return response;
                        }
                    }
                }

                // Handle deleted packages
                if (organisationUpdateRequest.DeletedPackages != null &&
                    organisationUpdateRequest.DeletedPackages.Count > 0)
                {
                    // Deletions run after the package insert or update above, using the ids the
                    // payload lists.
                    _repo.DeleteInvoiceDetails(organisationUpdateRequest.DeletedPackages);
                }

                // Handle owner changes
                var currentOrgOwners = await _repo.GetOrganisationOwnersAsync(orgId);
                // Owner changes are worked out as set differences. Example: current {1,2,3} and
                // requested {2,3,4} give ownersAdded [4] and ownersRemoved [1].
                var oldOwnerIds = new HashSet<int>(currentOrgOwners.Select(o => o.Id));
                // Null entries are dropped, and a null OwnerIds list counts as empty, which marks
                // every current owner as removed.
                var newOwnerIds = new HashSet<int>(
                    (organisationUpdateRequest.OwnerIds ?? new List<int?>())
                        .Where(id => id.HasValue)
                        .Select(id => id.Value));

                var ownersAdded = newOwnerIds.Except(oldOwnerIds).ToList();
                var ownersRemoved = oldOwnerIds.Except(newOwnerIds).ToList();

                foreach (var ownerId in ownersAdded)
                {
                    // A previously soft-deleted owner link is reactivated rather than inserted
                    // again.
                    if (_repo.CheckIfOrgOwnerIsSoftDeleted(orgId, ownerId))
                    {
                        _repo.ReactivateOrgOwner(orgId, ownerId, _currentUserDetails.CurentUserId);
                    }
                    else
                    {
                        _repo.InsertOrgOwners(ownerId, orgId, _currentUserDetails.CurentUserId);
                    }
                }

                if (ownersRemoved.Count > 0)
                {
                    _repo.RemoveOrgOwners(ownersRemoved, orgId);
                }

                var sCurrentPrimaryOwnerId = _repo.GetPrimaryOwnerId(orgId);
                // The primary owner is reassigned when there is none or when it is not in the
                // requested set. The new primary is whichever id the set enumerates first. With no
                // requested owners, the primary is left as it is.
                if (!sCurrentPrimaryOwnerId.HasValue || !newOwnerIds.Contains(sCurrentPrimaryOwnerId.Value))
                {
                    if (newOwnerIds != null && newOwnerIds.Any())
                    {
                        var firstOwnerId = newOwnerIds.First();
                        _repo.UpdatePrimaryOwner(orgId, firstOwnerId);
                    }
                }

                #region Update Organisation Preferences

                // With a null or empty Modules list this whole block is skipped, and the stored
                // preferences stay as they are.
                if (organisationUpdateRequest.Modules != null && organisationUpdateRequest.Modules.Any())
                {
                    var moduleIds = organisationUpdateRequest.Modules.Select(module => module.Id).ToList();

                    // Only modules with IsVisible == 1 are counted as enabled. Two visible modules
                    // with the same ModuleName make ToDictionary throw, which the outer catch
                    // turns into Error.
                    var enabledModules = organisationUpdateRequest.Modules
                        .Where(module => module.IsVisible == 1)
                        .ToDictionary(module => module.ModuleName, module => module.Id);

                    var modulesMappedToAppModules = _repo.FetchAppModuleIdsFromModuleIds(moduleIds);

                    var organisationPreferences =
                        await _repo.GetOrganisationPreferences(orgId);

                    var existingModules = new List<Modules>();

                    if (organisationPreferences != null &&
                        !string.IsNullOrWhiteSpace(organisationPreferences.Preferences))
                    {
                        existingModules =
                            JsonConvert.DeserializeObject<List<Modules>>(organisationPreferences.Preferences) ?? new List<Modules>();
                    }

                    var defaultModules = _repo.GetOrganisationModules();

                    foreach (var module in organisationUpdateRequest.Modules)
                    {
                        // Position 0 means unset. It is filled from the stored preferences first
                        // and then from the default module list. Example: a stored position of 0
                        // and a default of 5 give 5. If neither value is positive, it stays 0.
                        if (module.Position == 0)
                        {
                            var existingModule = existingModules.FirstOrDefault(m => m.Id == module.Id);
                            if (existingModule?.Position > 0)
                            {
                                module.Position = existingModule.Position;
                            }
                            else
                            {
                                var defaultModule = defaultModules.FirstOrDefault(dm => dm.Id == module.Id);
                                if (defaultModule?.Position > 0)
                                {
                                    module.Position = defaultModule.Position;
                                }
                            }
                        }

                        // Only modules that arrive with no AppModuleIds are filled in, from the
                        // mapping fetched for all the requested module ids. Supplied lists are
                        // kept as sent.
                        if (module.AppModuleIds == null || !module.AppModuleIds.Any())
                        {
                            if (modulesMappedToAppModules.ContainsKey(module.Id) &&
                                modulesMappedToAppModules.TryGetValue(module.Id, out var appModules))
                            {
                                module.AppModuleIds = new List<int>();
                                module.AppModuleIds.AddRange(appModules);
                            }
                        }
                    }

                    // organisationPreferences is null when no row exists (an organisation from
                    // before sign-up wrote one); the insert below then takes the page flags.
                    var pageFlags = GeneratePageFlagsJson(enabledModules, organisationPreferences);
                    // Only an existing preferences row takes the generated flags here. A blank
                    // result keeps the row's current PageFlags.
                    if (!string.IsNullOrWhiteSpace(pageFlags) && organisationPreferences != null)
                    {
                        organisationPreferences.PageFlags = pageFlags;
                    }

                    // Module statuses and admin-role sync run before the preferences are saved,
                    // and both receive the modules with the positions and app module ids filled in
                    // above.
                    await InsertDefaultModuleStatusesAsync(orgId, organisationUpdateRequest.Modules);

                    SyncEnabledModulesToAdminRoles(orgId, organisationUpdateRequest.Modules);
                    if (organisationPreferences != null)
                    {
                        // NullValueHandling.Ignore leaves null properties out of the stored module
                        // JSON.
                        _repo.UpdateOrganisationPreferencesByOrgId(
                            JsonConvert.SerializeObject(organisationUpdateRequest.Modules,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                }),
                            orgId, organisationPreferences.PageFlags);
                    }
                    else
                    {
                        // A new preferences row is saved with the generated page flags.
                        _repo.InsertIntoOrganisationPreferences(
                            JsonConvert.SerializeObject(organisationUpdateRequest.Modules,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                }),
                            orgId, pageFlags);
                    }
                }

                #endregion

                #region Notify new owner

                if (ownersAdded.Count > 0)
                {
                    // The added owner ids are sent as a JSON array string, for example "[4,7]".
                    var userIds = JsonConvert.SerializeObject(ownersAdded);

                    var eventObject = new Event(Models.Events.NEW_ORGANISATION_OWNER.ToString());
                    // The event carries the name read before the update, so a rename made in this
                    // same request is not reflected in it.
                    eventObject.Add("OrganisationName", orgDetails.OrganisationName);
                    eventObject.Add("UserIds", userIds);

                    LogInfo("NotificationObject: {@Object}", eventObject, nameof(UpdateDashboardDetails));
                    NsqHelper.AddToNSQ(eventObject,
                        ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                }

                #endregion

                if (organisationUpdateRequest.NotificationTimeWindow != null)
                {
                    // The time window was validated at the start. It is only written when a
                    // settings row exists; with no row, the window is not stored.
                    var dbOrgSettings = await _repo.GetOrganisationSettings(orgId);

                    if (dbOrgSettings != null)
                    {
                        var additionalSettings = dbOrgSettings.AdditionalSettings;
                        // Only NotificationTimeWindow is replaced. The other additional settings
                        // are kept and written back as one JSON string.
                        additionalSettings.NotificationTimeWindow = organisationUpdateRequest.NotificationTimeWindow;
                        dbOrgSettings.AdditionalSettings = additionalSettings;

                        _repo.UpdateAdditionalOrganisationSettings(orgId,
                            JsonConvert.SerializeObject(dbOrgSettings.AdditionalSettings));
                    }
                }

                // Finalize audit log entry
                auditLog = await SetOrganisationAuditLogDetailsAsync(orgId).ConfigureAwait(false);
                // This "after" snapshot reflects every write above and is paired with the "before"
                // snapshot in the audit entry.
                var dashboardNewAuditLog = auditLog;

                var comment = string.Empty;
                // If either snapshot is null, the audit entry is logged with an empty comment.
                if (dashboardAuditLog != null && dashboardNewAuditLog != null)
                {
                    // The package comment is built from the differences between the before and
                    // after package lists.
                    var latestComment =
                        GenerateNewPackageComment(dashboardAuditLog.Packages, dashboardNewAuditLog.Packages);
                    comment = latestComment;
                }

                await LogAuditAsync(orgId, AuditLogEntityType.Organisation, AuditLogChangeType.Updated,
                    dashboardAuditLog, dashboardNewAuditLog, comment).ConfigureAwait(false);

                // Success is only reached when every step above completed without an early return.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while updating dashboard details for OrgId: {OrgId}.", orgId);
                LogError(ex, null, nameof(UpdateDashboardDetails));

                // The exception's own message is returned to the caller. Writes made before the
                // exception are not undone here.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}
