/*
 * Exposes admin HTTP endpoints for dashboard users, roles, organisation and role dropdowns,
 * modules and page flag descriptions. Each one hands its route values or request body to a new
 * AdminBll and returns that call's BaseResponse unchanged. Every action carries
 * Authorise(AuthType.ADMIN_ONLY, false). Most also add AdminAuthorise, which names a module
 * ("Users" or "Roles") and the create, read, update or delete right the caller needs. The only
 * state the actions share is the connection string read in the constructor, which is passed to
 * AdminBll along with the inherited CurrentUserDetails.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.Admin;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class AdminController : BaseController
    {
        private readonly string _connectionString;
        public AdminController()
        {
            // The value is looked up once per controller instance under the "CONNECTION_STRING"
            // key and reused by every action on that instance.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Users", RequireCreate = true)]
        [Route("Admin/Users")]
        public async Task<BaseResponse> CreateDashboardUser([FromBody] CreateDashboardUserDto request)
        {
            // Each action builds its own AdminBll with the caller's CurrentUserDetails, so the
            // business layer knows who is acting. The result goes straight back to the client with
            // no mapping or error handling in the controller.
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.CreateDashboardUserAsync(request);
            return result;
        }

        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Users", RequireUpdate = true)]
        [Route("Admin/Users/{userId}")]
        public async Task<BaseResponse> UpdateDashboardUser(int userId, [FromBody] UpdateDashboardUserDto request)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.UpdateDashboardUserAsync(userId, request);
            return result;
        }

        /// <summary>
        /// Unlike the other Users actions, this read has no AdminAuthorise attribute, so only the
        /// ADMIN_ONLY Authorise check shown here applies to it.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [Route("Admin/Users/{userId}")]
        public async Task<BaseResponse> GetDashboardUserById(int userId)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetDashboardUserByIdAsync(userId);
            return result;
        }

        /// <summary>
        /// Listing uses POST so the filter DTO can travel in the body. The literal "All" segment
        /// keeps this route apart from Admin/Users/{userId}, which is bound only to GET, PUT and
        /// DELETE.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Users", RequireRead = true)]
        [Route("Admin/Users/All")]
        public async Task<BaseResponse> GetAllDashboardUsers([FromBody] GetAllDashboardUsersFilterDto filter)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetAllDashboardUsersAsync(filter);
            return result;
        }

        /// <summary>
        /// This delete checks for the delete right on Users.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Users", RequireDelete = true)]
        [Route("Admin/Users/{userId}")]
        public async Task<BaseResponse> DeleteDashboardUser(int userId)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.DeleteDashboardUserAsync(userId);
            return result;
        }

        [HttpPost]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Roles", RequireCreate = true)]
        [Route("Admin/Roles")]
        public async Task<BaseResponse> CreateRole([FromBody] CreateRoleDto request)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.CreateRoleAsync(request);
            return result;
        }

        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Roles", RequireUpdate = true)]
        [Route("Admin/Roles/{roleId}")]
        public async Task<BaseResponse> UpdateRole(int roleId, [FromBody] UpdateRoleDto request)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.UpdateRoleAsync(roleId, request);
            return result;
        }

        /// <summary>
        /// As with the user lookup by id, this action demands no module right beyond the Authorise
        /// check.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [Route("Admin/Roles/{roleId}")]
        public async Task<BaseResponse> GetRoleById(int roleId)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetRoleByIdAsync(roleId);
            return result;
        }

        [HttpPost]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Roles", RequireRead = true)]
        [Route("Admin/Roles/All")]
        public async Task<BaseResponse> GetAllRoles([FromBody] GetAllRolesFilterDto filter)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetAllRolesAsync(filter);
            return result;
        }

        /// <summary>
        /// The organisation dropdown is gated by the read right on the Users module, not by a
        /// module of its own.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Users", RequireRead = true)]
        [Route("Admin/Organisations/Dropdown")]
        public async Task<BaseResponse> GetOrganisationDropDown()
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetOrganisationDropDownAsync();
            return result;
        }

        /// <summary>
        /// Deleting a role requires the delete right on Roles. User deletion is gated by the delete
        /// right on Users.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [AdminAuthorise(ModuleName = "Roles", RequireDelete = true)]
        [Route("Admin/Roles/{roleId}")]
        public async Task<BaseResponse> DeleteRole(int roleId)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.DeleteRoleAsync(roleId);
            return result;
        }

        /// <summary>
        /// Module listing carries only the Authorise check and names no AdminAuthorise right.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [Route("Admin/Modules")]
        public async Task<BaseResponse> GetAllModules()
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetAllModulesAsync();
            return result;
        }

        /// <summary>
        /// Shares the Admin/Roles path with CreateRole and is told apart by verb: GET returns the
        /// role dropdown, and POST creates a role.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [Route("Admin/Roles")]
        public async Task<BaseResponse> GetAllRoleDropDownAsync()
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.GetAllRoleDropDownAsync();
            return result;
        }
        /// <summary>
        /// The whole list goes to AdminBll in one call. This action does no checks of its own, so a
        /// null or empty body is forwarded as it is, and only the Authorise attribute guards the
        /// endpoint.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [Route("Admin/UpdatePageFlagDescriptions")]
        public async Task<BaseResponse> UpdatePageFlagDescriptions([FromBody] List<ModulePageFlagDescriptionDto> request)
        {
            var adminBll = new AdminBll(_connectionString, CurrentUserDetails);
            var result = await adminBll.UpdatePageFlagDescriptionsAsync(request);
            return result;
        }
    }
}
