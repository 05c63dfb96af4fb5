/*
 * Serves access-control endpoints: listing modules, managing roles within an organisation, listing
 * a role's users and comments, and returning the modules shown in the mobile app. Eight of the ten
 * actions require token validation plus a Taltetor-module access check on the orgId route value
 * before they run. Each action builds its own TaltetorBLL from the connection string and current
 * user details, awaits a single BLL call, and returns its BaseResponse, so nothing is shared
 * between requests.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class TaltetorController : BaseController
    {
        /// <summary>
        /// Scoped by the organisation id in the route, whose access check uses the Taltetor
        /// module; the overload without an id below has no such check.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("AccessControl/Modules/{orgId}")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllModules(int orgId)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The orgId that passed the access check is forwarded as is, so the BLL works on the
            // same organisation that was authorised.
            return await taltetorBll.GetAllModules(orgId);
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("AccessControl/Modules")]
        public async Task<BaseResponse> GetAllModules()
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This overload calls GetAllModulesAsync rather than GetAllModules and passes no
            // organisation, so what it returns depends only on the BLL and the current user
            // details.
            return await taltetorBll.GetAllModulesAsync();
        }

        /// <summary>
        /// The route's organisation id, checked for access, reaches the BLL as the current user's
        /// OrgId (Authorise reads it from the route); the role is created in that organisation.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisation/{orgId}/AccessControl/Roles")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateRole([FromBody] RoleRequest request)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await taltetorBll.CreateRoleAsync(request);
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisation/{orgId}/AccessControl/Roles/{roleId}")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRoleById(int roleId, int orgId)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The argument order here is roleId then orgId, the reverse of DeleteRoleById and
            // GetAllUsersByRoleId, so keep it matched to the BLL signature when editing.
            return await taltetorBll.GetRoleById(roleId, orgId);
        }

        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisation/{orgId}/AccessControl/Roles/{roleId}")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateRole(int roleId, [FromBody] RoleRequest request)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId is in the route for the access check but is not a parameter; the BLL receives
            // only roleId and the body, so any organisation scoping must come from the current
            // user details.
            return await taltetorBll.UpdateRoleAsync(roleId, request);
        }

        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisation/{orgId}/AccessControl/Roles/{roleId}")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteRoleById(int orgId, int roleId)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Arguments go orgId first, then roleId, mirroring this action's own parameter order.
            return await taltetorBll.DeleteRoleById(orgId, roleId);
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisation/{orgId}/AccessControl/Roles")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllRoles(int orgId, [FromUri] RolesFilterDTO filter)
        {
            // The filter's fields are bound from the query string via FromUri, while orgId comes
            // from the route.
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await taltetorBll.GetAllRoles(orgId,filter);
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisation/{orgId}/AccessControl/Roles/{roleId}/Users")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllUsersByRoleId(int orgId, int roleId)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both ids come from the route; only orgId is covered by the access check.
            return await taltetorBll.GetAllUsersByRoleId(orgId,roleId);
        }        

        /// <summary>
        /// Unlike the other role actions, this one uses owned-organisations authorisation and
        /// checks access against the Training module rather than Taltetor.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Training, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Roles/{roleId}/Comments")]
        public async Task<BaseResponse> GetRolesComments(int orgId, int roleId)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The entity type is fixed to ROLE_COMMENT, so this action only ever requests role
            // comments.
            return await taltetorBll.GetRolesComments(orgId, roleId, RolesCommentEntityType.ROLE_COMMENT);
        }

        /// <summary>
        /// Pull visible modules for mobile app
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("AppVisibleModules/{orgId}")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Taltetor, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAppVisibleModules(int orgId)
        {
            var taltetorBll = new TaltetorBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The same orgId that passed the Taltetor access check selects the organisation whose
            // visible modules are returned.
            return await taltetorBll.GetAppVisibleModules(orgId);
        }
    }
}
