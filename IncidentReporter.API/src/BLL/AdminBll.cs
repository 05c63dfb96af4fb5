/*
 * Serves the admin portal's business rules: dashboard users, roles and their module privileges,
 * module lists, the organisation and role dropdowns, per-module page flag descriptions and a
 * one-time seeding of the first admin. Each public operation starts from a BaseResponse set to
 * Fail and checks its input. It then calls AdminRepo, or an OrganisationRepo made for that call,
 * and sets Success. Any exception is logged through LogError and answered as Error with a generic
 * message. Writes are stamped with the acting user's id from RequestParams, so those methods need
 * the two-argument constructor.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Admin;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance builds one AdminRepo and one MySqlConnection from the same connection string
    /// and keeps them for its lifetime; OrganisationRepo instances are created per call instead.
    /// </summary>
    public class AdminBll : BaseBLL
    {
        /// <summary>
        /// Stays null when the one-argument constructor is used; any method that then reads
        /// CurentUserId throws, and its catch answers Error instead of doing the write.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly AdminRepo _adminRepo;
        /// <summary>
        /// Read only by the seeding path, where it is handed to a second AdminRepo that runs the
        /// synchronous seed steps.
        /// </summary>
        private readonly MySqlConnection _conn;

        public AdminBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _adminRepo = new AdminRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Leaves _currentUserDetails unset; fits the seed and the read-only lookups, which never
        /// stamp an acting user.
        /// </summary>
        public AdminBll(string connectionString)
        {
            _connectionString = connectionString;
            _adminRepo = new AdminRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
        }

        /// <summary>
        /// The admin modules the admin routes check (AdminAuthorise's module names).
        /// </summary>
        private static readonly Dictionary<string, string> SeedModules = new Dictionary<string, string>
        {
            { "Users", "Admin portal users." },
            { "Roles", "Admin roles and their privileges." },
            { "Organisations", "Organisations of the admin portal." },
            { "Impersonate", "Signing in as a customer's user (Support/Login)." }
        };

        /// <summary>
        /// The admin setup, run once by an operator (002's ADMIN_SETUP): the admin portal's first user with the
        /// given e-mail and password, the Admin role with full rights on the admin modules (those already there
        /// are kept, the others added) and that user in the role. Answers the new user's id.
        /// </summary>
        public async Task<int> SeedAdminSetupAsync(string email, string password)
        {
            // One timestamp is shared by the role, modules, privileges and mapping, so every row
            // written in one seed run carries the same time.
            var now = DateTime.UtcNow;
            // The user gets the fixed name "Admin"; its new id also fills the created-by columns
            // of the seeded rows, since no acting user exists yet.
            int userId = await _adminRepo.CreateDashboardUserAsync(new AdminUserDbo { Email = email, Password = password, Name = "Admin" });
            var seedRepo = new AdminRepo(_conn);
            int roleId = seedRepo.SeedAdminRole(userId, now);
            var moduleIds = new List<int>();
            // Lookups run in Keys order; an id of zero or less marks a module that does not exist
            // yet.
            foreach (var module in SeedModules.Keys)
                moduleIds.Add(await _adminRepo.GetModuleIdByNameAsync(module));
            // The index i counts SeedModules entries and lines up with moduleIds only because the
            // dictionary and its Keys enumerate in the same order. Example: Users exists as 3 and
            // the rest are missing, giving [3,0,0,0]. The three missing modules are seeded, and
            // the ids the repo answers are appended, e.g. [3,0,0,0,7,8,9].
            moduleIds.AddRange(seedRepo.SeedAdminModules(SeedModules.Where((m, i) => moduleIds[i] <= 0).ToList(), userId, now));
            // The filter drops the zero placeholders, so privileges go only to real ids; with the
            // example above, 3, 7, 8 and 9.
            seedRepo.SeedRolePrivileges(roleId, moduleIds.Where(id => id > 0), userId, now);
            seedRepo.SeedUserRoleMappings(new[] { userId }, roleId, userId, now);
            return userId;
        }

        /// <summary>
        /// Gets organisation dropdown data for admin workflows.
        /// </summary>
        public async Task<BaseResponse> GetOrganisationDropDownAsync()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var OrganisationDropdownData = await new OrganisationRepo(_connectionString).GetOrganisationDropDownAsync().ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = new { list = OrganisationDropdownData };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Creates an admin user with a server-generated password, attaches the requested roles and
        /// organisations and publishes a notification event. It answers Success with the new
        /// UserId; a null request, a blank email or an email already in use answers Fail.
        /// </summary>
        public async Task<BaseResponse> CreateDashboardUserAsync(CreateDashboardUserDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Email))
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var exists = await _adminRepo.EmailExistsAsync(request.Email.Trim());
                if (exists)
                {
                    response.Message = "A user with this email already exists.";
                    return response;
                }

                // The request never carries a password; the generated value leaves this method
                // only through the event below.
                var generatedPassword = PasswordHelper.GenerateRandomPassword();

                var user = new AdminUserDbo
                {
                    Email = request.Email,
                    Password = generatedPassword,
                    Name = request.Name,
                    CountryCode = request.CountryCode,
                    MobileNumber = request.MobileNumber,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId
                };

                var newUserId = await _adminRepo.CreateDashboardUserAsync(user);
                // The repo signals a failed insert with an id of zero or less, which becomes Fail
                // rather than Error.
                if (newUserId <= 0)
                {
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                // Role and organisation links are written only after the user row exists, since
                // they need newUserId; null or empty lists skip the insert.
                if (request.RoleIds != null && request.RoleIds.Count > 0)
                    await _adminRepo.InsertUserRolesAsync(newUserId, request.RoleIds, _currentUserDetails.CurentUserId);

                if (request.OrganisationIds != null && request.OrganisationIds.Count > 0)
                    await _adminRepo.InsertUserOrganisationsAsync(newUserId, request.OrganisationIds, _currentUserDetails.CurentUserId);

                // Publishing sits in its own try so a messaging failure cannot undo or misreport a
                // user that is already stored.
                try
                {
                    var evAddAdmin = new DAL.Models.Event(Events.ADD_ADMIN_USER.ToString());
                    evAddAdmin.Add("Name", request.Name ?? string.Empty);
                    evAddAdmin.Add("Email", request.Email.Trim());
                    // The event carries the plain generated password for the notification
                    // consumer.
                    evAddAdmin.Add("Password", generatedPassword);

                    // The topic name is read from app settings on every call; the event name is
                    // the ADD_ADMIN_USER enum member's text.
                    NsqHelper.AddToNSQ(
                        evAddAdmin,
                        ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);

                    LogInfo($"ADD_ADMIN_USER NSQ event pushed for user {newUserId}");
                }
                catch (Exception nsqEx)
                {
                    // A failed publish is only logged; the method still answers Success with the
                    // new id.
                    LogError(nsqEx, null, "CreateDashboardUserAsync");
                }
                response.Status = ResponseStatus.Success;
                response.Message = "User created successfully.";
                response.Data = new { UserId = newUserId };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Updates the user's profile fields, then syncs roles and organisations when those lists
        /// are sent. A null list leaves that link set untouched; an empty list is still passed on
        /// to the removal call. A null request throws on the first read and ends as Error.
        /// </summary>
        public async Task<BaseResponse> UpdateDashboardUserAsync(int userId, UpdateDashboardUserDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var user = new AdminUserDbo
                {
                    UserId = userId,
                    Email = request.Email,
                    Name = request.Name,
                    CountryCode = request.CountryCode,
                    MobileNumber = request.MobileNumber,
                    ModifiedBy = _currentUserDetails.CurentUserId
                };

                // False means no row matched userId; the link sync is then skipped and Fail is
                // answered.
                var updated = await _adminRepo.UpdateDashboardUserAsync(user);
                if (!updated)
                {
                    response.Message = "No User found for given userId";
                    return response;
                }
                if (request.RoleIds != null)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    // Removal runs first, so the fresh read below sees what the user still holds
                    // after it.
                    await _adminRepo.RemoveUserRolesAsync(userId, request.RoleIds, currentUserId);
                    var existingRoleIds = await _adminRepo.GetUserRoleIdsAsync(userId);
                    // Except also drops repeats. Example: requested [1,1,2] with {2} still held
                    // gives [1], so only role 1 is inserted.
                    var rolesToInsert = request.RoleIds.Except(existingRoleIds).ToList();
                    if (rolesToInsert.Count > 0)
                        await _adminRepo.InsertUserRolesAsync(userId, rolesToInsert, currentUserId);
                }

                if (request.OrganisationIds != null)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    await _adminRepo.RemoveUserOrganisationsAsync(userId, request.OrganisationIds, currentUserId);
                    var existingOrgIds = await _adminRepo.GetUserOrganisationIdsAsync(userId);
                    // Same difference step as for roles: requested [4,5] with {5} still held
                    // inserts only [4].
                    var orgsToInsert = request.OrganisationIds.Except(existingOrgIds).ToList();
                    if (orgsToInsert.Count > 0)
                        await _adminRepo.InsertUserOrganisationsAsync(userId, orgsToInsert, currentUserId);
                }
                response.Status = ResponseStatus.Success;
                response.Message = "User updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Answers one user with its role and organisation ids filled in. Ids of zero or less, or
        /// an unknown id, answer Fail with a message.
        /// </summary>
        public async Task<BaseResponse> GetDashboardUserByIdAsync(int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (userId <= 0)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var user = await _adminRepo.GetDashboardUserByIdAsync(userId);
                if (user == null)
                {
                    response.Message = "No User found for given userId";
                    return response;
                }

                // Two extra queries fill the id lists that the user query does not return.
                user.RoleIds = await _adminRepo.GetUserRoleIdsAsync(userId);
                user.OrganisationIds = await _adminRepo.GetUserOrganisationIdsAsync(userId);

                response.Status = ResponseStatus.Success;
                response.Message = "User fetched successfully.";
                response.Data = user;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Gets paginated dashboard users with their roles and organisations, with optional filters.
        /// </summary>
        public async Task<BaseResponse> GetAllDashboardUsersAsync(GetAllDashboardUsersFilterDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing filter becomes a default one; the defaults and clamps below also
                // change the caller's own filter object.
                if (filter == null)
                {
                    filter = new GetAllDashboardUsersFilterDto();
                }

                // Paging is forced into range: page at least 1, size 1 to 100 with 10 for zero or
                // less. Example: size 0 becomes 10 and size 500 becomes 100.
                if (filter.PageNumber < 1)
                {
                    filter.PageNumber = 1;
                }

                if (filter.PageSize < 1)
                {
                    filter.PageSize = 10;
                }

                if (filter.PageSize > 100)
                {
                    filter.PageSize = 100;
                }

                // Only the date parts are compared, so FromDate later than ToDate on the same day
                // still passes.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue && filter.FromDate.Value.Date > filter.ToDate.Value.Date)
                {
                    response.Message = "FromDate cannot be later than ToDate.";
                    return response;
                }

                var result = await _adminRepo.GetAllDashboardUsersAsync(filter);
                // Materialised once so the same DTO objects are enriched below and returned.
                var users = result.Items.ToList();
                var userIds = users.Select(u => u.UserId).ToList();

                // One query fetches the roles for the whole page's users rather than one query per
                // user.
                var roleRows = await _adminRepo.GetRolesForUsersAsync(userIds);
                // Role names are joined per user. Example: rows (7,"Admin") and (7,"Support") give
                // user 7 "Admin, Support".
                var rolesByUserId = roleRows
                    .GroupBy(r => r.UserId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(", ", g.Select(r => r.RoleName))
                    );

                var orgRows = await _adminRepo.GetOrganisationsForUsersAsync(userIds);
                // Distinct keeps each organisation id once per user even if the rows repeat it.
                var organisationsByUserId = orgRows
                    .GroupBy(o => o.UserId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(o => o.OrganisationId).Distinct().ToList()
                    );

                // Users with no rows get an empty string and an empty list instead of null.
                foreach (var user in users)
                {
                    user.RoleNames = rolesByUserId.TryGetValue(user.UserId, out var roleNames)
                        ? roleNames
                        : string.Empty;

                    user.OrganisationIds = organisationsByUserId.TryGetValue(user.UserId, out var orgIds)
                        ? orgIds
                        : new List<int>();
                }

                // Rounds up. Example: 23 users at size 10 give 3 pages; 0 users give 0 pages.
                var totalPages = (int)Math.Ceiling((double)result.TotalCount / filter.PageSize);

                response.Status = ResponseStatus.Success;
                response.Data = new PagedResponseDto<DashboardUserResponseDto>
                {
                    Items = users,
                    TotalCount = result.TotalCount,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalPages = totalPages
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Deletes a dashboard user.
        /// </summary>
        public async Task<BaseResponse> DeleteDashboardUserAsync(int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Ids of zero or less are refused before any database call.
                if (userId <= 0)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                // The acting user is passed with the id; false means no row was affected and is
                // answered as Fail.
                var deleted = await _adminRepo.DeleteDashboardUserAsync(userId, currentUserId);
                if (!deleted)
                {
                    response.Message = "No User found for given userId";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "User deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }


        /// <summary>
        /// Creates a new dashboard role, then inserts its privileges (module-level grants).
        /// </summary>
        public async Task<BaseResponse> CreateRoleAsync(CreateRoleDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Message = "Invalid input Request";
                    return response;
                }
                // Zero is passed as the role id to exclude, so the check covers every role;
                // UpdateRoleAsync passes the role's own id instead.
                var exists = await _adminRepo.RoleNameExistsAsync(request.Name.Trim(), 0);
                if (exists)
                {
                    response.Message = "A role with this name already exists.";
                    return response;
                }
                var currentUserId = _currentUserDetails.CurentUserId;
                // The name is stored trimmed, matching the form used in the duplicate check.
                var roleDbo = new AdminRoleDbo
                {
                    RoleName = request.Name.Trim(),
                    Description = request.Description,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow
                };
                var newRoleId = await _adminRepo.CreateRoleAsync(roleDbo);
                // An id of zero or less from the repo means the insert failed, and no privileges
                // are written.
                if (newRoleId <= 0)
                {
                    response.Message = "An unexpected error occurred.";
                    return response;
                }
                if (request.Privileges != null && request.Privileges.Count > 0)
                {
                    // The Select is lazy, so DateTime.UtcNow is read when the repo enumerates the
                    // rows. Module ids are not de-duplicated, so the same module sent twice gives
                    // two rows.
                    var privilegeRows = request.Privileges.Select(p => new AdminRolePrivilegeDbo
                    {
                        RoleId = newRoleId,
                        ModuleId = p.ModuleId,
                        CanRead = p.CanRead,
                        CanCreate = p.CanCreate,
                        CanUpdate = p.CanUpdate,
                        CanDelete = p.CanDelete,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow
                    });

                    await _adminRepo.InsertRolePrivilegesAsync(privilegeRows);
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Role created successfully.";
                response.Data = new { RoleId = newRoleId };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Updates a role name/description and replaces its privileges.
        /// </summary>
        public async Task<BaseResponse> UpdateRoleAsync(int roleId,UpdateRoleDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // roleId itself is not range-checked here; an id that matches nothing surfaces
                // through the update's false result.
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Message = "Invalid input Request";
                    return response;
                }
                // Passing roleId lets a role keep its own name while still clashing with any other
                // role's.
                var exists = await _adminRepo.RoleNameExistsAsync(request.Name.Trim(),roleId);
                if (exists)
                {
                    response.Message = "A role with this name already exists.";
                    return response;
                }
                var currentUserId = _currentUserDetails.CurentUserId;
                var roleDbo = new AdminRoleDbo
                {
                    Id = roleId,
                    RoleName = request.Name.Trim(),
                    Description = request.Description,
                    ModifiedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow
                };
                // False answers Fail, and the privileges are left as they were.
                var updated = await _adminRepo.UpdateRoleAsync(roleDbo);
                if (!updated)
                {
                    response.Message = "Role not found or already deleted.";
                    return response;
                }
                // A null privilege list becomes empty, so the replace call always runs, with no
                // rows when none were sent.
                var privilegeRows = (request.Privileges ?? new List<RolePrivilegeDto>())
                    .Select(p => new AdminRolePrivilegeDbo
                    {
                        RoleId = roleId,
                        ModuleId = p.ModuleId,
                        CanRead = p.CanRead,
                        CanCreate = p.CanCreate,
                        CanUpdate = p.CanUpdate,
                        CanDelete = p.CanDelete,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow
                    });
                // The acting user is passed as well as the rows, for the repo's replacement of the
                // role's privilege set.
                await _adminRepo.ReplaceRolePrivilegesAsync(roleId, privilegeRows, currentUserId);
                response.Status = ResponseStatus.Success;
                response.Message = "Role updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }
        /// <summary>
        /// Gets a role by id, including its privileges.
        /// </summary>
        public async Task<BaseResponse> GetRoleByIdAsync(int roleId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Ids of zero or less answer Fail without a query.
                if (roleId <= 0)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }
                // Null means no role matched, answered as Fail with "Role not found."
                var role = await _adminRepo.GetRoleByIdAsync(roleId);
                if (role == null)
                {
                    response.Message = "Role not found.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Role fetched successfully.";
                response.Data = role;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Gets paginated roles list.
        /// </summary>
        public async Task<BaseResponse> GetAllRolesAsync(GetAllRolesFilterDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Same defaults and clamps as the user listing: page at least 1, size 1 to 100
                // with 10 as default; the caller's filter is changed too.
                if (filter == null)
                {
                    filter = new GetAllRolesFilterDto();
                }
                if (filter.PageNumber < 1)
                {
                    filter.PageNumber = 1;
                }
                if (filter.PageSize < 1)
                {
                    filter.PageSize = 10;
                }
                if (filter.PageSize > 100)
                {
                    filter.PageSize = 100;
                }
                var result = await _adminRepo.GetAllRolesAsync(filter);
                // Rounds up, e.g. 41 roles at size 20 give 3 pages.
                var totalPages = (int)Math.Ceiling((double)result.TotalCount / filter.PageSize);
                response.Status = ResponseStatus.Success;
                response.Data = new PagedResponseDto<RoleListItemDto>
                {
                    Items = result.Items,
                    TotalCount = result.TotalCount,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalPages = totalPages
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Deletes a role.
        /// </summary>
        public async Task<BaseResponse> DeleteRoleAsync(int roleId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (roleId <= 0)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }
                var currentUserId = _currentUserDetails.CurentUserId;
                // False covers both an unknown id and one the repo reports as already deleted;
                // both answer Fail.
                var deleted = await _adminRepo.DeleteRoleAsync(roleId, currentUserId);
                if (!deleted)
                {
                    response.Message = "Role not found or already deleted.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Role deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns the full list of modules.
        /// </summary>
        public async Task<BaseResponse> GetAllModulesAsync()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Unfiltered and unpaged; the list is wrapped under Modules in the response data.
                var modules = await _adminRepo.GetAllModulesAsync();
                response.Status = ResponseStatus.Success;
                response.Message = "Modules fetched successfully.";
                response.Data = new { Modules = modules };
            }

            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }
        /// <summary>
        /// Answers every role for a dropdown, wrapped under RoleDropdownData; no paging or input.
        /// </summary>
        public async Task<BaseResponse> GetAllRoleDropDownAsync()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var roles = await _adminRepo.GetAllRoleDropDownAsync();
                response.Status = ResponseStatus.Success;
                response.Message = "Role fetched successfully.";
                response.Data = new { RoleDropdownData = roles };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Upserts page-level flag descriptions for the given modules.
        /// Only flags provided in the request are updated — existing flags for each module are preserved
        /// and only the provided keys are overwritten.
        /// </summary>
        public async Task<BaseResponse> UpdatePageFlagDescriptionsAsync(List<ModulePageFlagDescriptionDto> request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null or empty list is refused before any database work.
                if (request == null || !request.Any())
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var organisationRepo = new OrganisationRepo(_connectionString);
                // All modules' stored JSON is read once up front and used as the merge base for
                // every incoming entry.
                var existingFlags = await organisationRepo.GetAllModuleFlagDescriptions();

                // Existing JObject per ModuleId — used as the base for partial merge
                var existingFlagsByModuleId = new System.Collections.Generic.Dictionary<int, Newtonsoft.Json.Linq.JObject>();
                foreach (var existing in existingFlags)
                {
                    // Blank stored text adds no entry, so the merge for that module starts from an
                    // empty object.
                    if (!string.IsNullOrWhiteSpace(existing.ModuleFlagDescriptionJson))
                    {
                        try
                        {
                            var jObj = Newtonsoft.Json.Linq.JObject.Parse(existing.ModuleFlagDescriptionJson);
                            existingFlagsByModuleId[existing.Id] = jObj;
                        }
                        catch
                        {
                            // Unparseable stored text is treated as empty, so after the write that
                            // module holds only the incoming keys.
                            existingFlagsByModuleId[existing.Id] = new Newtonsoft.Json.Linq.JObject();
                        }
                    }
                }

                // Build merged JSON per ModuleId — only touch keys present in the incoming payload
                var updatedByModuleId = new System.Collections.Generic.Dictionary<int, string>();
                foreach (var incoming in request)
                {
                    // Entries without flags are skipped and their module is not written.
                    if (incoming.PageFlagDescriptions == null)
                        continue;

                    var incomingJObject = NormaliseToJObject(incoming.PageFlagDescriptions);

                    // An empty object, or a token that cannot be normalised, is skipped, so
                    // sending {} never clears stored flags.
                    if (incomingJObject == null || !incomingJObject.HasValues)
                        continue;

                    // The base is cloned so the cached object stays untouched. Each entry starts
                    // again from the stored base, so two entries for one module do not combine and
                    // the later one wins. Example: {"A":"1"} then {"B":"2"} stores the stored keys
                    // plus only B.
                    var merged = existingFlagsByModuleId.ContainsKey(incoming.ModuleId)
                        ? (Newtonsoft.Json.Linq.JObject)existingFlagsByModuleId[incoming.ModuleId].DeepClone()
                        : new Newtonsoft.Json.Linq.JObject();

                    foreach (var property in incomingJObject)
                    {
                        // Incoming keys overwrite, other keys stay. Example: stored
                        // {"A":"x","B":"y"} with incoming {"B":"z","C":"w"} gives
                        // {"A":"x","B":"z","C":"w"}.
                        merged[property.Key] = property.Value;
                    }

                    // Serialised without indentation before storing.
                    updatedByModuleId[incoming.ModuleId] = merged.ToString(Newtonsoft.Json.Formatting.None);
                }

                // Only modules with a merged result are written, one call each. If a write throws,
                // modules written before it keep their new text while the method answers Error.
                foreach (var kvp in updatedByModuleId)
                {
                    organisationRepo.UpdateModuleFlagsDescription(kvp.Key, kvp.Value);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Page flag descriptions updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Normalises whatever Newtonsoft.Json.Linq.JToken the DTO deserialised into a flat key/value JObject.
        /// Handles both the object form { "APP_VERSION": "5.6" } and the array form [{ Key, Value }].
        /// Returns null if the token cannot be normalised.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject NormaliseToJObject(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null)
                return null;

            // An object token is returned as the same instance, unchanged.
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                return (Newtonsoft.Json.Linq.JObject)token;

            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                var result = new Newtonsoft.Json.Linq.JObject();

                // Each array item must be an object; any other item makes the string indexer
                // throw, which the caller's catch turns into Error.
                foreach (var item in (Newtonsoft.Json.Linq.JArray)token)
                {
                    // Accept both PascalCase and camelCase { Key, Value } items.
                    var key = item["Key"]?.ToString() ?? item["key"]?.ToString();
                    // PascalCase wins when both spellings are present; non-string values become
                    // text, e.g. {"Key":"LIMIT","Value":5} gives "5".
                    var value = item["Value"]?.ToString() ?? item["value"]?.ToString();

                    // Items with a blank or missing key are dropped, a missing value is stored as
                    // an empty string, and a repeated key keeps its last value.
                    if (!string.IsNullOrWhiteSpace(key))
                        result[key] = value ?? string.Empty;
                }

                return result;
            }

            // Strings, numbers and other token types give null, which the caller skips.
            return null;
        }
    }
}
