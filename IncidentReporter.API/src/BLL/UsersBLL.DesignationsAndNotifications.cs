/*
 * Builds user export tables, manages organisation designations, lists portal users for dropdowns,
 * and reads or updates user notification sounds and per-module notification preferences. Export
 * rows come from a map of payload keys to column definitions, with organisation time zones fetched
 * once per export. Every public method starts its BaseResponse as Fail and then moves it to
 * Success or Error. Exceptions are caught, logged and returned as Error with a generic message.
 * The repository, connection, logger and current-user details come from members declared outside
 * this file.
 */
using IncidentReporter.API.Models;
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
using System.Net.Http;
using System.Threading.Tasks;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        #region private members

        /// <summary>
        /// Maps each export payload key to a header and a value function taking the user and the
        /// user's time zone. Every entry except CreatedOn ignores the time zone. The dictionary
        /// uses the default case-sensitive comparer, so payload keys must match exactly, and keys
        /// missing from the map are dropped by the callers. Phone columns join CountryCode and the
        /// number with no separator: "+91" and "9876543210" give "+919876543210". Section joins
        /// section names with ", " and gives an empty string when Sections is null.
        /// </summary>
        private static Dictionary<string, ColumnDefinition> GetColumnValueMap(string dateFormat)
        {
            return new Dictionary<string, ColumnDefinition>
    {
        { "EmployeeNumber", new ColumnDefinition("Employee code", (u, _) => u.EmployeeNumber) },
        { "FirstName", new ColumnDefinition("First name", (u, _) => CleanName(u.FirstName)) },
        { "LastName", new ColumnDefinition("Last name", (u, _) => CleanName(u.LastName)) },
        { "DisplayName", new ColumnDefinition("Display name", (u, _) => u.DisplayName) },
        { "Sites", new ColumnDefinition("Sites", (u, _) => u.IncidentSitesText) },
        { "Department", new ColumnDefinition("Department", (u, _) => u.Department) },
        { "Designation", new ColumnDefinition("Designation", (u, _) => u.DesignationName) },
        { "Section", new ColumnDefinition("Section",
            (u, _) => u.Sections != null
                ? string.Join(", ", u.Sections.Select(s => s.Name))
                : string.Empty) },
        { "CompanyName", new ColumnDefinition("Company", (u, _) => u.CompanyName) },
        { "Email", new ColumnDefinition("Email ID", (u, _) => u.Email) },
        { "MobileNumber", new ColumnDefinition("Mobile number", (u, _) => u.CountryCode + u.MobileNumber) },
        { "WhatsAppNumber", new ColumnDefinition("WhatsApp Number", (u, _) => u.CountryCode + u.WhatsAppNumber) },
        { "MimetoRoles", new ColumnDefinition("User Role", (u, _) => u.MimetoRoles) },
        { "RoleName", new ColumnDefinition("Role (Permit to work)", (u, _) => u.JobDesignationNames) },
        { "IsActiveUser", new ColumnDefinition("User Status", (u, _) => GetUserStatus(u.IsActiveUser)) },
        { "CreatedOn", CreateDateColumn("Created", u => u.OrgUserCreatedOn, dateFormat) },
        { "UserCreationSource", new ColumnDefinition("Source", (u, _) => u.UserCreationSource) }
    };
        }


        /// <summary>
        /// Fills SectionIds and Sections from the parallel SectionIdsCsv and SectionNamesCsv
        /// fields; a null user is left untouched.
        /// </summary>
        private void PopulateSectionDetails(UserDBO user)
        {
            if (user == null)
            {
                return;
            }

            // A blank id list gives empty lists rather than null, so later reads of Sections or
            // SectionIds need no null check.
            if (string.IsNullOrWhiteSpace(user.SectionIdsCsv))
            {
                user.Sections = new List<OrganisationSectionDbo>();
                user.SectionIds = new List<int>();
                return;
            }

            // Empty entries are dropped, so "3,,5" gives [3, 5]. A non-numeric entry such as "3,x"
            // makes int.Parse throw a FormatException.
            var sectionIds = user.SectionIdsCsv
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id.Trim()))
                .ToArray();

            // Names keep empty entries so that each position still lines up with the id at the
            // same index.
            var sectionNames = (user.SectionNamesCsv ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.None);

            user.SectionIds = sectionIds.ToList();

            // Pairs ids with names by position, and an id with no matching name gets an empty
            // name. For example, ids "4,7" with names "Ops" give (4, "Ops") and (7, "").
            user.Sections = sectionIds
                .Select((id, index) => new OrganisationSectionDbo
                {
                    Id = id,
                    Name = index < sectionNames.Length
                        ? sectionNames[index].Trim()
                        : string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Adds columns in payload order, skipping keys that have no definition, then fills one row
        /// per user. The row count always equals the user count, even when no columns survive. Two
        /// payload keys with the same header make Columns.Add throw a DuplicateNameException. The
        /// date format is read from the EXPORTS_DATE_FORMAT app setting and passed to every column
        /// built by the map.
        /// </summary>
        private DataTable ConvertUsersToDataTableCore(List<UserDBO> users, List<string> payloadColumns)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var dt = new DataTable();
            var columnValueMap = GetColumnValueMap(ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"]);

            foreach (var excelColumn in payloadColumns) // Add columns dynamically from Payload
            {
                if (columnValueMap.TryGetValue(excelColumn, out var column))
                {
                    dt.Columns.Add(column.Header);
                }
            }

            // Collects the distinct organisation ids so the time zones can be loaded in one batch
            // call, not one call per user.
            var orgIds = users
                .Where(u => u.OrganisationId.HasValue)
                .Select(u => u.OrganisationId.Value)
                .Distinct()
                .ToList();

            var timeZones = orgRepo.GetTimeZonesByOrgIds(orgIds);

            foreach (var user in users)
            {
                // Get the timezone for this user's org
                string userTimeZone = null;
                // A user with no organisation, or whose organisation has no entry in the time-zone
                // map, gets a null time zone.
                if (user.OrganisationId.HasValue)
                {
                    if (timeZones.TryGetValue(user.OrganisationId.Value, out var tz))
                    {
                        userTimeZone = tz;
                    }
                }


                var row = dt.NewRow();
                foreach (var excelColumn in payloadColumns)
                {
                    if (columnValueMap.TryGetValue(excelColumn, out var column))
                    {
                        // Cells are addressed by header text, which matches the column added for
                        // the same key in the first loop.
                        row[column.Header] = column.Value(user, userTimeZone);
                    }
                }
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Builds the default export layout, with optional Designation and Section columns placed
        /// right after Department.
        /// </summary>
        private DataTable ConvertUsersToDataTable(List<UserDBO> users, bool includeSection, bool includeDesignation)
        {
            var payloadColumns = new List<string> {
                "EmployeeNumber", "FirstName", "LastName", "DisplayName", "CreatedOn", "Sites", "Department", "RoleName", "MimetoRoles", "CompanyName", "Email", "MobileNumber", "WhatsAppNumber", "UserCreationSource","IsActiveUser"
                };

            if (includeDesignation)
            {
                // Designation is inserted first, so a later Section insert at the same position
                // pushes it one place right.
                payloadColumns.Insert(payloadColumns.IndexOf("Department") + 1, "Designation");
            }

            if (includeSection)
            {
                // With both flags set, the order becomes Department, Section, Designation,
                // RoleName.
                payloadColumns.Insert(payloadColumns.IndexOf("Department") + 1, "Section");
            }


            return ConvertUsersToDataTableCore(users, payloadColumns);
        }

        /// <summary>
        /// Exports only the columns the caller asked for. Section is removed, ignoring case, unless
        /// it is allowed. A null column list gives a table with no columns but one empty row per
        /// user.
        /// </summary>
        private DataTable ConvertUsersToDataTableAccordingToColumnGiven(List<UserDBO> users, List<string> columns, bool includeSection)
        {
            var payloadColumns = columns ?? new List<string>();

            if (!includeSection)
            {
                // The filter creates a new list, so the caller's column list is not changed.
                payloadColumns = payloadColumns
                    .Where(column => !column.Equals("Section", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            return ConvertUsersToDataTableCore(users, payloadColumns);
        }
        #endregion

        /// <summary>
        /// Returns true only when the site's attendance settings exist and disable geofence
        /// validation. A site id of zero or below, missing settings, or a repository exception all
        /// return false, so validation stays on. Exceptions are logged as warnings and are not
        /// rethrown.
        /// </summary>
        private async Task<bool> IsPwaGeofenceValidationDisabledAsync(int orgId, int siteId)
        {
            if (siteId <= 0) return false;
            try
            {
                var settings = await _repo.GetSiteAttendanceSettingsAsync(orgId, siteId);
                return settings?.IsGeofenceValidationDisabled ?? false;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "IsPwaGeofenceValidationDisabledAsync failed for siteId {SiteId}", siteId);
                return false;
            }
        }

        /// <summary>
        /// Returns Success even when no designations are found. In that case Data is an empty list
        /// and Message explains why.
        /// </summary>
        public BaseResponse GetAllDesignations(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var designations = _repo.GetAllDesignations(orgId);
                if (designations != null && designations.Count > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = designations;
                }
                else
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "No designations found";
                    response.Data = new List<DesignationResponse>();

                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllDesignations");
            }
            return response;
        }

        /// <summary>
        /// A missing designation returns Error rather than Fail. The lookup is scoped to the
        /// organisation, so an id that belongs to another organisation is treated as missing.
        /// </summary>
        public BaseResponse GetDesignationById(int orgId, int designationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                var designation = _repo.GetDesignationById(orgId, designationId);
                if (designation != null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = designation;
                }
                else
                {
                    response.Message = "No Designation Found for the Given Id";
                    response.Status = ResponseStatus.Error;

                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetDesignationById");
            }
            return response;
        }

        /// <summary>
        /// Checks run in order: name present, then name unique within the organisation, then
        /// insert. The repository result is treated as the new id.
        /// </summary>
        public BaseResponse CreateDesignation(int orgId, DesignationRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (string.IsNullOrWhiteSpace(request?.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Designation name is required";
                    return response;
                }
                // This check covers every designation in the organisation, because no id is
                // excluded.
                if (_repo.CheckDesignationNameExists(orgId, request.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Designation with this name already exists";
                    return response;
                }
                var result = _repo.CreateDesignation(orgId, request, _currentUserDetails.CurentUserId);
                // A result of zero or below leaves the response as Fail, with no message.
                if (result > 0)
                {

                    response.Status = ResponseStatus.Success;
                    response.Message = "Designation created successfully";
                    response.Data = new { Id = result };
                }

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateDesignation");
            }
            return response;
        }

        /// <summary>
        /// Checks run in order: name present, designation exists in this organisation, then name
        /// unique among the other designations. After that the update runs.
        /// </summary>
        public BaseResponse UpdateDesignation(int orgId, int designationId, DesignationRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (string.IsNullOrWhiteSpace(request?.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Designation name is required";
                    return response;
                }

                var existing = _repo.GetDesignationById(orgId, designationId);
                if (existing == null)
                {
                    response.Message = "No Designation Found for the Given Id";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Passing designationId leaves the record itself out of the duplicate check, so
                // saving it under its current name is accepted.
                if (_repo.CheckDesignationNameExists(orgId, request.Name, designationId))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Designation with this name already exists";
                    return response;
                }
                var result = _repo.UpdateDesignation(orgId, designationId, request, _currentUserDetails.CurentUserId);
                // When no rows are updated, the response stays Fail with no message.
                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Designation updated successfully";
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateDesignation");
            }
            return response;
        }

        /// <summary>
        /// Checks that the designation exists in this organisation before the in-use check, then
        /// deletes. Deleting is refused while any user is still assigned the designation.
        /// </summary>
        public BaseResponse DeleteDesignation(int orgId, int designationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = _repo.GetDesignationById(orgId, designationId);
                if (existing == null)
                {
                    response.Message = "No Designation Found for the Given Id";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                if (_repo.IsDesignationInUse(designationId))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Cannot delete designation as it is assigned to one or more users";
                    return response;
                }

                var result = _repo.DeleteDesignation(orgId, designationId);
                // When no rows are deleted, the response stays Fail with no message.
                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Designation deleted successfully";
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteDesignation");
            }
            return response;
        }

        /// <summary>
        /// Lists an organisation's portal users for a dropdown. Role ids are limited to roles that
        /// have access to a portal module, and users without a display name are dropped.
        /// </summary>
        public BaseResponse GetPortalUsersDropDownForAdminPortal(int organisationId, UserDropDownModuleFilter usersDropDownFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced with an empty one, so the later property reads cannot
                // fail.
                usersDropDownFilter ??= new UserDropDownModuleFilter();

                if (usersDropDownFilter.CategoryIds != null)
                {
                    // Changes the caller's filter in place: ids of zero or below are removed, and
                    // duplicates are removed. For example, [0, 3, 3, 5] becomes [3, 5].
                    usersDropDownFilter.CategoryIds = usersDropDownFilter.CategoryIds
                        .Where(id => id > 0)
                        .Distinct()
                        .ToList();
                }
                List<int> targetRoleIds = null;

                var moduleIds = GetPortalModuleIds();

                // Without a RoleId filter, this portal-role list is passed to the user query
                // unchanged.
                targetRoleIds = _repo.GetRolesWithPortalAccess(moduleIds, organisationId);

                if (usersDropDownFilter.RoleId != null && usersDropDownFilter.RoleId.Any())
                {
                    if (targetRoleIds != null && targetRoleIds.Any())
                    {
                        // Requested roles are narrowed to portal roles: requested [2, 9] with
                        // portal roles [2, 4] gives [2].
                        targetRoleIds = usersDropDownFilter.RoleId.Intersect(targetRoleIds).ToList();
                        if (!targetRoleIds.Any())
                        {
                            // An empty intersection returns Success with an empty list, and the
                            // user query is not run.
                            response.Status = ResponseStatus.Success;
                            response.Data = new List<UsersDropDownDBO>();
                            return response;

                        }
                    }
                    else
                    {
                        // When no portal roles are found, the requested role ids are used as
                        // given.
                        targetRoleIds = usersDropDownFilter.RoleId.ToList();
                    }
                }

                var users = _repo.GetUsersDropDownByOrganisationId(organisationId, usersDropDownFilter, targetRoleIds);

                // Keep only users that have a display name.
                users = users.Where(x => !string.IsNullOrEmpty(x.DisplayName)).ToList();

                response.Status = ResponseStatus.Success;
                response.Data = users;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                // Logs through _logger directly instead of LogError, unlike the other methods
                // here.
                _logger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Creates a new TaltetorRepo on the shared connection on every call.
        /// </summary>
        public List<int> GetPortalModuleIds()
        {
            var taltetorRepo = new TaltetorRepo(_conn);
            return taltetorRepo.GetPortalModulesIds();
        }

        /// <summary>
        /// The sound list is wrapped in an object under a "result" property rather than returned as
        /// a bare list.
        /// </summary>
        public async Task<BaseResponse> GetAllNotificationSounds()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var sounds = await _repo.GetAllNotificationSounds();

                response.Data = new { result = sounds };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllNotificationSounds");
            }
            return response;
        }

        /// <summary>
        /// Checks run in order: sound id present, caller belongs to the organisation, target user
        /// belongs to the organisation, sound exists. Only then is the sound saved. Each failed
        /// check returns Error with its own message.
        /// </summary>
        public async Task<BaseResponse> UpdateUserNotificationSound(int orgId, int userId, UserNotificationSoundDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || !request.NotificationSoundId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Notification sound ID is required";
                    return response;
                }

                // Checks the signed-in user's membership, not the target user's. Both must belong
                // to orgId.
                var orgUser = await _repo.GetUserDetailsByUserIdAndOrgId(_currentUserDetails.CurentUserId, orgId);
                if (orgUser == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "User details not found for the specified organization.";
                    return response;
                }

                var targetOrgUser = await _repo.GetUserDetailsByUserIdAndOrgId(userId, orgId);
                if (targetOrgUser == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "User details not found for the specified organization.";
                    return response;
                }

                var sound = await _repo.GetNotificationSoundById(request.NotificationSoundId.Value);
                if (sound == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Notification sound not found";
                    return response;
                }

                // The update is keyed by user id and sound id only, after the organisation checks
                // above.
                await _repo.UpdateUserNotificationSound(userId, request.NotificationSoundId.Value);

                response.Status = ResponseStatus.Success;
                response.Message = "Notification sound updated successfully";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateUserNotificationSound");
            }
            return response;
        }

        /// <summary>
        /// Maps app modules to their matching portal modules, keyed by module id
        /// </summary>
        private Dictionary<int, string> ResolveToPortalModules(
    List<UserAccessibleModules> accessibleModules,
    List<MimetoModuleDBO> allSystemModules)
        {
            // Resolves each accessible module to an id and name. A module whose name starts with
            // "app-" (ignoring case) takes its portal name from AppToPortalModuleExceptions, or
            // else drops that prefix: "app-Incidents" becomes "Incidents". If a system module has
            // that name (ignoring case), its id is stored. Otherwise the app module keeps its own
            // id and name.
            var resolvedModules = new Dictionary<int, string>();

            foreach (var module in accessibleModules)
            {
                int moduleIdToStore = module.ModuleId;
                string targetName = module.ModuleName;

                if (module.ModuleName.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
                {
                    // A failed TryGetValue sets targetName to null, which is why the
                    // prefix-stripped name is assigned next.
                    if (!ConstantsDBO.AppToPortalModuleExceptions.TryGetValue(module.ModuleName, out targetName))
                    {
                        targetName = module.ModuleName.Substring(4);
                    }

                    var matchedPortalModule = allSystemModules.FirstOrDefault(m =>
                        m.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));

                    if (matchedPortalModule != null)
                    {
                        moduleIdToStore = matchedPortalModule.Id;
                    }

                    else
                    {
                        // Restores the original name so that it matches the app module id kept in
                        // moduleIdToStore.
                        targetName = module.ModuleName;
                    }
                }

                // The first module to claim an id keeps it, so an app module and its portal module
                // collapse into one entry. The order of accessibleModules decides which name is
                // kept.
                if (!resolvedModules.ContainsKey(moduleIdToStore))
                {
                    resolvedModules.Add(moduleIdToStore, targetName);
                }
            }

            return resolvedModules;
        }

        /// <summary>
        /// Returns the user's notification preference for each accessible module, app modules merged into portal modules
        /// </summary>
        public async Task<BaseResponse> GetNotificationPreferences(int userId, int orgId)
        {
            // Builds the user's notification settings, one per resolved portal module. Each gets
            // the organisation's custom module name where one is set, and a saved preference or a
            // default of allowed.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var taltetorRepo = new TaltetorRepo(_conn);
                var orgRepo = new OrganisationRepo(_conn);

                // The three lookups start together and are awaited as a group. That is why .Result
                // below does not block.
                var accessibleModulesTask = taltetorRepo.GetUserAccessibleModulesAsync(orgId, userId);
                var allSystemModulesTask = taltetorRepo.GetAllModulesAsync();
                var savedPreferencesTask = _repo.GetUserNotificationPreferencesAsync(userId, orgId);

                await Task.WhenAll(accessibleModulesTask, allSystemModulesTask, savedPreferencesTask);

                var aggregatedPortalModules = ResolveToPortalModules(
                    accessibleModulesTask.Result,
                    allSystemModulesTask.Result);

                var activePortalModuleIds = aggregatedPortalModules.Keys.ToList();

                var customNamesMap = new Dictionary<int, string>();
                // The custom-name query is skipped when no modules resolve, leaving the map empty.
                if (activePortalModuleIds.Any())
                {
                    customNamesMap = await orgRepo.GetCustomModuleNamesByOrganisationAsync(
                        orgId,
                        activePortalModuleIds);
                }

                var savedPreferences = savedPreferencesTask.Result;

                var moduleList = new List<ModuleNotificationPreferenceDto>();
                foreach (var kvp in aggregatedPortalModules)
                {
                    // Looks up the saved preference by module id with a linear search for each
                    // module.
                    var dbPref = savedPreferences.FirstOrDefault(p => p.MimetoModuleId == kvp.Key);

                    // A custom name is used only when it exists and is not blank; otherwise the
                    // resolved module name is shown.
                    string displayName = (customNamesMap.ContainsKey(kvp.Key) && !string.IsNullOrWhiteSpace(customNamesMap[kvp.Key]))
                        ? customNamesMap[kvp.Key]
                        : kvp.Value;

                    moduleList.Add(new ModuleNotificationPreferenceDto
                    {
                        MimetoModuleId = kvp.Key,
                        MimetoModuleName = displayName,
                        IsNotificationAllowed = dbPref != null ? dbPref.IsNotificationAllowed : true
                    });
                }

                // Sorts by the display name after custom names are applied, so renamed modules
                // sort by their new names.
                moduleList = moduleList.OrderBy(m => m.MimetoModuleName).ToList();

                response.Data = new
                {
                    result = moduleList,
                    totalModules = moduleList.Count
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetNotificationPreferences");
            }

            return response;
        }
    }
}
