/*
 * Reads and updates organisation data for the current user. The read methods load a user's
 * organisations through _repo and add to each one its module flags, settings, divisions, linked
 * sites and privileges, which are merged from role lookups on the Taltetor API. The write methods
 * validate the input, set the target organisation id and pass one repository update or insert.
 * Every method creates its BaseResponse before the try block. Any exception is logged under the
 * method's name and becomes an Error status with a generic message. Updaters start as Fail and
 * become Success only when the repository reports at least one affected row.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Returns the organisations the user is connected to. The repository filters them by
        /// fieldStaff and orgId, and this method can also filter by the Attendance module. Each
        /// organisation is returned with its role ids and one privilege list merged across all of
        /// the user's roles there.
        /// </summary>
        public async Task<BaseResponse> GetConnectedOrgsByUserIdAsync(int userId, bool? fieldStaff, bool? isAttendanceEnabled, int? orgId = null)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var userOrganisations = _repo.GetConnectedOrgsByUserId(userId, fieldStaff, orgId);
                var data = new List<UserOrganisationDBO>();
                // For each user organisations
                string talteTorApiUrl = ConfigurationManager.AppSettings["TALTETOR_API_URL"];
                // Each row is cast to UserDBO and OrganisationId.Value is read several times, so
                // every row is expected to carry an organisation id.
                foreach (var user in userOrganisations)
                {
                    var preferences = await _repo.GetOrganisationPreferences(((UserDBO)user).OrganisationId.Value);

                    // Organisations without a preferences row skip the module checks and the
                    // settings lookup entirely, so the attendance filter never drops them.
                    if (preferences != null)
                    {
                        // Check if this organisation has features enabled then add it to list
                        var preferencesModules = JsonConvert.DeserializeObject<List<Modules>>(preferences.Preferences);
                        // When isAttendanceEnabled is true, organisations without a visible
                        // Attendance module are left out of the result. When it is false or null,
                        // nothing is filtered.
                        if (isAttendanceEnabled == true && !preferencesModules.Any(m => m.ModuleName == "Attendance" && m.IsVisible == 1))
                            continue;
                        user.PermitToWorkEnabled = preferencesModules.Any(module => module.ModuleName == "Permit to work" && module.IsVisible == 1);
                        var settings = await _repo.GetOrganisationSettings(((UserDBO)user).OrganisationId.Value);
                        // Existing OrganisationSettings are only replaced when the repository
                        // returns a value.
                        if (settings != null)
                            user.OrganisationSettings = settings;
                    }
                    var roleIds = _repo.GetMultipleMimetoRoleIdsByOrganisationAndUserId(((UserDBO)user).OrganisationId.Value, userId);
                    user.MimetoRoleIds = roleIds;
                    // Privileges are reset here so that each organisation's merge starts from an
                    // empty list.
                    user.Privileges = new List<ModulePrivileges>();
                    foreach (var roleId in roleIds)
                    {
                        // One API call is made per role id, and the calls are awaited one after
                        // another. A response that is not Success or has no Data is skipped, so
                        // that role adds no privileges.
                        var roleResponse = await TaltetorApiHelper.GetAsync<MimetoBaseResponse<RoleModulePrivilegeDTO>>(talteTorApiUrl
                            + string.Format("/api/access-control/roles/{0}", roleId));
                        if (roleResponse.Status == ResponseStatus.Success &&
                            roleResponse.Data != null)
                        {
                            List<ModulePrivileges> modulePrivilegeList = roleResponse.Data.ModulesPrivileges;
                            // The first successful role's list is used as it is. Each later role
                            // is merged into that same list object.
                            if (user.Privileges.Count == 0)
                                user.Privileges = modulePrivilegeList;
                            else
                                foreach (var modulePrivilege in modulePrivilegeList)
                                {
                                    var existingModule = user.Privileges.FirstOrDefault(p =>
                                        p.MimetoModuleName == modulePrivilege.MimetoModuleName);
                                    if (existingModule == null)
                                    {
                                        user.Privileges.Add(modulePrivilege);
                                    }
                                    else
                                    {
                                        // The merge keeps the highest value of each flag, so
                                        // access is the union of the roles. For example, Create 0
                                        // from one role and 1 from another gives 1. Only Create,
                                        // Read and Update are combined; other fields keep the
                                        // values from the role that first added the module.
                                        existingModule.Create = Math.Max(existingModule.Create.Value, modulePrivilege.Create.Value);
                                        existingModule.Read = Math.Max(existingModule.Read.Value, modulePrivilege.Read.Value);
                                        existingModule.Update = Math.Max(existingModule.Update.Value, modulePrivilege.Update.Value);
                                    }
                                }
                        }
                    }

                    data.Add(user);
                }

                response.Data = new BaseResponseData { UserOrganisations = data };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetConnectedOrgsByUserIdAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Saves an attachment through AttachmentsHelper into the configured organisation
        /// attachments folder, then stores the returned path as the organisation's icon.
        /// </summary>
        public BaseResponse UpdatePicture(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var filepath = AttachmentsHelper.SaveAttachment(ConfigurationManager.AppSettings["ORGANISATION_ATTACHMENTS_FOLDER"]);
                // An empty path means the save produced nothing. The response stays Fail with a
                // message, and the database is not touched.
                if (string.IsNullOrWhiteSpace(filepath))
                {
                    response.Message = "Some error occurred while saving attachment.";
                    return response;
                }

                var organisation = new OrganisationDBO
                {
                    Id = orgId,
                    OrganisationIcon = filepath
                };
                // If no row is updated, the status stays Fail with no message. This can happen,
                // for example, when orgId matches no organisation.
                if (_repo.UpdateOrganisationIcon(organisation) > 0)
                {
                    response.Status = ResponseStatus.Success;
                    // The returned organisation holds only Id and OrganisationIcon, not the full
                    // record.
                    response.Data = new BaseResponseData { Organisation = organisation };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdatePicture");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Sets the visibility of the caller's current organisation; any Id sent in the request is
        /// ignored.
        /// </summary>
        public BaseResponse UpdateVisiblity(OrganisationDBO organisation)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (!organisation.Visibility.HasValue)
                {
                    // The validation error is returned in Data as an anonymous object, not in
                    // Message, and the status stays Fail.
                    response.Data = new { error = "Visibility is required." };
                    return response;
                }

                // The target id is overwritten with the session's organisation, so this call can
                // only change the caller's own current organisation.
                organisation.Id = _currentUserDetails.OrgId;
                if (_repo.UpdateOrganisationVisiblity(organisation) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateVisiblity");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Sets the CanResolveIncidents flag on the caller's current organisation, following the
        /// same pattern as UpdateVisiblity.
        /// </summary>
        public BaseResponse UpdateCanResolveIncidents(OrganisationDBO organisation)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (!organisation.CanResolveIncidents.HasValue)
                {
                    response.Data = new { error = "CanResolveIncidents flag is required." };
                    return response;
                }

                organisation.Id = _currentUserDetails.OrgId;
                if (_repo.UpdateOrganisationCanResolveIncidents(organisation) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateCanResolveIncidents");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Unlike the updaters around it, this method uses the orgId argument as given rather than
        /// the session's organisation.
        /// </summary>
        public BaseResponse UpdateIsIncidentClosed(int orgId, bool? enableIncidentToClose)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (!enableIncidentToClose.HasValue)
                {
                    response.Data = new { error = "enableIncidentToClose flag is required." };
                    return response;
                }

                if (_repo.UpdateOrganisationIsIncidentClosed(orgId, enableIncidentToClose.Value) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateIsIncidentClosed");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        public BaseResponse UpdateGeoFence(OrganisationDBO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing zoom level is stored as 0. The polygon and the center point are
                // converted to text by Utils, and the repository gets both the objects and their
                // text forms on the same request.
                request.ZoomLevel = request.ZoomLevel ?? 0;
                request.GeoFenceText = Helpers.Utils.ConvertPolygonToText(request.GeoFence);
                request.CenterText = Helpers.Utils.ConvertPointToText(request.Center);
                // The session's organisation id replaces any Id sent in the request.
                request.Id = _currentUserDetails.OrgId;
                if (_repo.UpdateOrganisationGeoFence(request) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateGeoFence");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Combines the organisations where the user is field staff with those returned by
        /// GetOrganisationsForAppUserWithShowAllIncidents, keeping one entry per OrganisationId. It
        /// then adds to each organisation the user's divisions with their linked sites, and the
        /// user's incident site ids.
        /// </summary>
        public async Task<BaseResponse> GetFieldStaffOrganisations(int userId)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // A null field-staff result becomes an empty list so that AddRange has a list to
                // append to. The second query's result is appended as returned.
                var data = await _repo.GetFieldStaffOrganisations(userId) ?? new List<UserOrganisationDBO>();
                var secondData = await _repo.GetOrganisationsForAppUserWithShowAllIncidents(userId);
                data.AddRange(secondData);
                // The first row of each OrganisationId group is kept. Because field-staff rows
                // were added first, they win. For example, if organisation 5 appears in both
                // lists, its field-staff entry is kept.
                data = data.Distinct().GroupBy(x => ((UserDBO)x).OrganisationId).Select(org => org.First()).ToList();

                for (int i= 0; i < data.Count; i++)
                {
                    // The lookups for each organisation are awaited in sequence. Each division
                    // gets its own DivisionsRepo on the shared _conn.
                    data[i].UserDivisions =
                        await _repo.GetDivisionsOfUserIdByOrgId(userId, ((UserDBO)data[i]).OrganisationId);
                    if (data[i].UserDivisions != null && data[i].UserDivisions.Count > 0)
                    {
                        foreach (var userDivision in data[i].UserDivisions)
                        {
                            // DivisionId is cast to int for the site lookup.
                            userDivision.LinkedSites =
                                await (new DivisionsRepo(_conn)).GetAllIncidentTypeLocations((int)userDivision.DivisionId);
                        }
                    }
                    
                    ((UserDBO)data[i]).IncidentSites = await _repo.GetSiteIdsOfUserIdByOrgId(userId, ((UserDBO)data[i]).OrganisationId);
                }

                response.Data = new BaseResponseData { UserOrganisations = data };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetFieldStaffOrganisations");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Enriches organisations in the same way as GetFieldStaffOrganisations, but reads them
        /// from a single repository query and does not deduplicate them. The status starts as Fail
        /// and becomes Success only after every organisation has been enriched.
        /// </summary>
        public async Task<BaseResponse> GetOrgsWithFieldStaffAndPortalUserRole(int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var data = _repo.GetOrgsWithFieldStaffAndPortalUserRole(userId);

                foreach (var userOrg in data)
                {
                    userOrg.UserDivisions =
                        await _repo.GetDivisionsOfUserIdByOrgId(userId, ((UserDBO)userOrg).OrganisationId);
                    if (userOrg.UserDivisions != null && userOrg.UserDivisions.Any())
                    {
                        foreach (var userDivision in userOrg.UserDivisions)
                        {
                            userDivision.LinkedSites =
                                await (new DivisionsRepo(_conn)).GetAllIncidentTypeLocations((int)userDivision.DivisionId);
                        }
                    }

                    ((UserDBO)userOrg).IncidentSites = await _repo.GetSiteIdsOfUserIdByOrgId(userId, ((UserDBO)userOrg).OrganisationId);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { UserOrganisations = data };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrgsWithFieldStaffAndPortalUserRole");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Creates or reuses a Mimeto module and its organisation module record. When asked, it
        /// also creates an "app-" prefixed variant linked to the module by a lookup row. Every step
        /// checks first and inserts only when nothing is found, so repeating the same request
        /// returns the existing ids.
        /// </summary>
        public BaseResponse CreateMimetoModule(CreateMimetoModuleRequestDBO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Name and Description are both required. A missing one returns Fail with a
                // message, before any repository call.
                if (string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Message = "Name is required.";
                    return response;
                }

                if (string.IsNullOrWhiteSpace(request.Description))
                {
                    response.Message = "Description is required.";
                    return response;
                }

                int moduleId;
                int organisationModuleId;

                // The insert only runs when the check returns null. For example, if "Audit"
                // already exists with id 12, moduleId becomes 12 and the stored description is
                // left unchanged.
                moduleId = _repo.CheckMimetoModuleExists(request.Name) ?? _repo.InsertMimetoModule(request.Name, request.Description);

                // IsMandatory, IsVisible and Position only apply when the organisation module is
                // first inserted; an existing record keeps its values.
                organisationModuleId = _repo.CheckOrganisationModuleExists(moduleId) ??
                                       _repo.InsertOrganisationModule(moduleId, request.Name, request.IsMandatory,
                                           request.IsVisible, request.Position);

                var data = new MimetoModuleDBO
                {
                    Id = moduleId,
                    Name = request.Name,
                    Description = request.Description,
                    Status = (int)RecordStatus.Active,
                    OrganisationModuleId = organisationModuleId
                };

                if (request.CreateAppVariant)
                {
                    // A request named "Audit" produces the app module name "app-Audit".
                    var moduleName = $"app-{request.Name}";

                    var app_module_id = _repo.CheckMimetoModuleExists(moduleName) ?? _repo.InsertMimetoModule(moduleName, request.Description);

                    // The app variant's organisation module id is not captured, so the response
                    // reports only the app module id and the lookup id.
                    if (_repo.CheckOrganisationModuleExists(app_module_id) == null)
                        _repo.InsertOrganisationModule(app_module_id, moduleName,
                            request.IsMandatory, request.IsVisible, request.Position);

                    // The lookup row links the base module to its app variant and records the
                    // current user as its creator.
                    var appModuleLookupId =
                        _repo.CheckMimetoAppModuleLookupExists(moduleId, app_module_id) ??
                        _repo.InsertMimetoAppModuleLookup(moduleId, app_module_id, _currentUserDetails.CurentUserId);


                    data.AppModuleId = app_module_id;
                    data.AppModuleLookupId = appModuleLookupId;
                }


                response.Data = new BaseResponseData {MimetoModule = data};
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CreateMimetoModule");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Issues one API token for the caller's current organisation. The request fails while a
        /// token already exists for that organisation.
        /// </summary>
        public BaseResponse APITokens(APITokenDBO apiToken)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.CheckAPITokensExists(_currentUserDetails.OrgId) != null)
                {
                    // As in the other validations, this error is returned in Data and the status
                    // stays Fail.
                    response.Data = new { error = "Token already exists for given organisation." };
                    return response;
                }
                const string secret = "JWT_SALT";
                // Reads the value stored under the JWT_SALT key and passes it to the token
                // generator.
                string jwt_Salt = AppConfig.Get(secret);
                var userRepo = new UsersRepo(_conn);
                // The caller's organisation-to-roles map is serialised to JSON and passed to
                // JWTHelper together with a new Guid string.
                Dictionary<int, List<int>> orgRoles = userRepo.GetOrgRolesByUserId(_currentUserDetails.CurentUserId);

                apiToken.Token = JWTHelper.GeneratePermanentToken(_currentUserDetails.CurentUserId, jwt_Salt,
                    JsonConvert.SerializeObject(orgRoles), Guid.NewGuid().ToString(), false);
                // Organisation and creator are taken from the session, not from the incoming
                // apiToken.
                apiToken.OrganisationId = _currentUserDetails.OrgId;
                apiToken.CreatedBy = _currentUserDetails.CurentUserId;
                _repo.InsertAPITokens(apiToken);
                // The generated token is returned to the caller inside the saved APIToken object.
                response.Data = new BaseResponseData { APIToken = apiToken };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "APITokens");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Lists the tokens of every organisation in the caller's OwnedOrgs, not only the current
        /// one.
        /// </summary>
        public BaseResponse GetAPITokens()
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var data = _repo.GetAPITokens(_currentUserDetails.OwnedOrgs);
                response.Data = new BaseResponseData { APITokens = data };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAPITokens");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}
