/*
 * Serves the role and module routes over TaltetorRepo, with every public method using the same
 * envelope. A BaseResponse starts as Fail, becomes Success with Data, gets a 400 or 404 code when
 * a rule is broken, and on an exception gets status Error, a generic message and a LogError entry.
 * One MySqlConnection, built from the connection string, is shared by the repository for the
 * object's lifetime. The caller's RequestParams supplies the organisation for creating and
 * updating roles and the user for comments and app modules. Role writes run in a fixed order: the
 * role row, then its privileges, then an optional history comment, then a read-back of the role
 * for the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The access-control routes (TaltetorController): the modules, an organisation's roles with their module
    /// privileges, the users holding a role, a role's comments and the app modules the user may open, over
    /// TaltetorRepo's tables (mimeto_roles,
    /// organisation_mimeto_role, mimeto_module_privileges, user_mimeto_role, organisation_mimeto_role_history),
    /// the same tables the access-control service reads the roles from.
    /// </summary>
    public class TaltetorBLL : BaseBLL
    {
        /// <summary>
        /// Create and update take the organisation from here; the other methods take orgId from
        /// their caller.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built on `_conn`, so every repository call of this instance goes through that one
        /// connection.
        /// </summary>
        private readonly TaltetorRepo _repo;

        public TaltetorBLL(string connectionString, RequestParams currentUserDetails)
        {
            _conn = new MySqlConnection(connectionString);
            _repo = new TaltetorRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>The active modules, each under the organisation's custom name where it has one.</summary>
        public async Task<BaseResponse> GetAllModules(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var modules = await _repo.GetAllModulesAsync();
                var customNames = _repo.GetCustomModuleNamesByOrganisationId(orgId);
                // Only modules with a custom name change. The original name moves to Description
                // and the custom name becomes Name. For example, module 4 "Incidents" with the
                // custom name "Events" returns Name "Events" and Description "Incidents".
                foreach (var module in modules.Where(m => customNames.ContainsKey(m.Id)))
                {
                    module.Description = module.Name;
                    module.Name = customNames[module.Id];
                }
                response.Data = modules;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllModules));
            }
            return response;
        }

        /// <summary>The active modules.</summary>
        public async Task<BaseResponse> GetAllModulesAsync()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Returns the modules without the organisation's custom names.
                response.Data = await _repo.GetAllModulesAsync();
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllModulesAsync));
            }
            return response;
        }

        /// <summary>
        /// A new role of the organisation of the route: the role, its link to the organisation, its module
        /// privileges and, when given, a comment in its history.
        /// </summary>
        public async Task<BaseResponse> CreateRoleAsync(RoleRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null request, or a name that is empty or only whitespace, is rejected with 400
                // before anything is read.
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Message = "Role name is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                int orgId = _currentUserDetails.OrgId;
                var existing = await _repo.GetOrganisationRolesAsync(orgId, new RolesFilterDTO());
                // The trimmed name is compared case-insensitively with the roles returned for a
                // default filter. For example, "  Safety Officer " clashes with an existing
                // "safety officer".
                if (existing.Roles.Any(role => string.Equals(role.Name, request.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    response.Message = "A role with this name already exists.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // The name is stored trimmed and the description as sent. The new role id then
                // links the role to the organisation and its privileges.
                int roleId = _repo.InsertRole(request.Name.Trim(), request.Description);
                _repo.InsertOrganisationRole(orgId, roleId);
                // Privileges are written only for a non-empty list, so a new role created without
                // them has none.
                if (request.ModulePrivileges != null && request.ModulePrivileges.Any())
                    _repo.UpdateModulePrivileges(roleId, request.ModulePrivileges);
                await AddComment(roleId, request.Comment);

                // The role is read back so the response carries what was stored, privileges
                // included.
                response.Data = await _repo.GetOrganisationRoleAsync(orgId, roleId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, request, nameof(CreateRoleAsync));
            }
            return response;
        }

        /// <summary>The organisation's role with its module privileges; 404 for a role the organisation has not.</summary>
        public async Task<BaseResponse> GetRoleById(int roleId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var role = await _repo.GetOrganisationRoleAsync(orgId, roleId);
                if (role == null)
                {
                    response.Message = "Role not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                response.Data = role;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetRoleById));
            }
            return response;
        }

        /// <summary>Changes the role's name, description and the module privileges sent; the comment goes to its history.</summary>
        public async Task<BaseResponse> UpdateRoleAsync(int roleId, RoleRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int orgId = _currentUserDetails.OrgId;
                var role = await _repo.GetOrganisationRoleAsync(orgId, roleId);
                // Existence is checked first, so a missing role with a blank name gets 404 rather
                // than 400.
                if (role == null)
                {
                    response.Message = "Role not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Message = "Role name is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // The role keeps its current status, and a null status is written as Active.
                _repo.UpdateMimetoRole(roleId, request.Name.Trim(), request.Description, role.Status ?? (int)RecordStatus.Active);
                // A null or empty privilege list leaves the stored privileges unchanged.
                if (request.ModulePrivileges != null && request.ModulePrivileges.Any())
                    _repo.UpdateModulePrivileges(roleId, request.ModulePrivileges);
                await AddComment(roleId, request.Comment);

                response.Data = await _repo.GetOrganisationRoleAsync(orgId, roleId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, request, nameof(UpdateRoleAsync));
            }
            return response;
        }

        /// <summary>Unlinks the role from the organisation; refused while users of the organisation hold it.</summary>
        public async Task<BaseResponse> DeleteRoleById(int orgId, int roleId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (await _repo.GetOrganisationRoleAsync(orgId, roleId) == null)
                {
                    response.Message = "Role not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // Any user of this organisation holding the role blocks the delete with 400. The
                // role is removed only when the count is 0.
                if (_repo.GetUserCountByRoleIdAndOrgId(roleId, orgId) > 0)
                {
                    response.Message = "The role is assigned to users and cannot be deleted.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                _repo.DeleteRoleById(orgId, roleId);
                response.Status = ResponseStatus.Success;
                response.Message = "Role deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteRoleById));
            }
            return response;
        }

        /// <summary>One page of the organisation's roles (search, sorting, paging of the filter) and their number.</summary>
        public async Task<BaseResponse> GetAllRoles(int orgId, RolesFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter falls back to a default RolesFilterDTO.
                var page = await _repo.GetOrganisationRolesAsync(orgId, filter ?? new RolesFilterDTO());
                // TotalPages rounds up. For example, Total 45 with PageSize 10 gives 5 pages. A
                // null filter or a PageSize of 0 gives 1 page, and a null filter reports
                // PageNumber and PageSize as 0.
                response.Data = new PagedResponseDto<OrganisationRoleDTO>
                {
                    Items = page.Roles,
                    TotalCount = page.Total,
                    PageNumber = filter?.PageNumber ?? 0,
                    PageSize = filter?.PageSize ?? 0,
                    TotalPages = filter != null && filter.PageSize > 0 ? (int)Math.Ceiling((double)page.Total / filter.PageSize) : 1
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllRoles));
            }
            return response;
        }

        /// <summary>The organisation's users who hold the role.</summary>
        public Task<BaseResponse> GetAllUsersByRoleId(int orgId, int roleId)
        {
            // The repository call is synchronous, so the work finishes before the completed task
            // from `Task.FromResult` is returned.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = _repo.GetUsersData(orgId, roleId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllUsersByRoleId));
            }
            return Task.FromResult(response);
        }

        /// <summary>The comments of the role's history; 404 for a role that does not exist.</summary>
        public async Task<BaseResponse> GetRolesComments(int orgId, int roleId, RolesCommentEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The history is read only after the role is found for the organisation;
                // `entityType` is passed through to the history query.
                if (!await _repo.CheckRoleExistsAsync(orgId, roleId))
                {
                    response.Message = "Role not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                response.Data = await _repo.GetRoleHistory(roleId, entityType);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetRolesComments));
            }
            return response;
        }

        /// <summary>The app modules (named "app-...") that the current user's roles in the organisation open.</summary>
        public async Task<BaseResponse> GetAppVisibleModules(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // When no app modules exist, the user's access is not queried and an empty list is
                // returned.
                var appModuleNames = _repo.GetAppModules().Select(module => module.Name).ToList();
                response.Data = appModuleNames.Any()
                    ? await _repo.GetUserAccessibleModulesAsync(orgId, _currentUserDetails.CurentUserId, appModuleNames)
                    : new List<UserAccessibleModules>();
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAppVisibleModules));
            }
            return response;
        }

        /// <summary>
        /// Skips null or whitespace comments. Otherwise it stores the trimmed text as a Role-type
        /// history entry by the current user with a UTC timestamp.
        /// </summary>
        private async Task AddComment(int roleId, string comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
                return;
            await _repo.AddRolesComment(new RolesHistoryDBO
            {
                EntityId = roleId,
                EntityType = RolesCommentEntityType.Role,
                Comment = comment.Trim(),
                CreatedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow
            });
        }
    }
}
