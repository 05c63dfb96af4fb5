using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Twilio;
using static IncidentReporter.API.Models.BaseResponse;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Thin Web API layer over UsersBLL: every action builds its own UsersBLL from the
    /// CONNECTION_STRING connection and the caller's CurrentUserDetails, then hands the request
    /// straight to it. Access rules live in the attributes. Authorise sets the caller check.
    /// MimetoAuthorise asks for a module permission level on "Users". UserOrganisationAccess reads an
    /// organisation id from the body, query or route, under the exact property name given, which
    /// must match the parameter or route token spelling ("OrgId" or "orgId").
    /// </summary>
    public class UsersController : BaseController
    {
        /// <summary>
        /// This method gets all the list of  users
        /// </summary>
        /// <param name="usersFilter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public async Task<BaseResponse> GetAllUsers([FromBody] UsersFilter usersFilter)
        {
            // The filter body carries OrgId, which UserOrganisationAccess reads from the body
            // before this runs.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetAllUsers(usersFilter);
        }

        /// <summary>
        /// This method returns the user involved name in app
        /// </summary>
        /// <param name="usersFilter"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("usersInvolved")]
        public BaseResponse GetUsersInvolvedDetails([FromUri] UsersInvolvedFilter usersFilter)
        {
            // OrgId is bound from the query string, so the organisation check reads it from the
            // query too.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetUsersInvolvedDetails(usersFilter);
        }

        /// <summary>
        /// This method returns the MIMETO modules for KPI
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Users/KPI/MimetoModules")]
        public async Task<BaseResponse> GetKPIMimetoModules()
        {
            // Only a valid token is required here, with no organisation or module check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetKPIMimetoModulesAsync();
        }

        /// <summary>
        /// This method returns the KPI Categories Selected By Module
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users/{mimetoModuleId}/KPI/Categories")]
        public async Task<BaseResponse> GetKpiCategoriesByModule(int orgId, int mimetoModuleId)
        {
            // Both ids come from the route, and the organisation check reads the same orgId route
            // token.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetKPICategoriesByModuleIdAsync(orgId, mimetoModuleId);
        }

        /// <summary>
        /// Returns IHttpActionResult rather than BaseResponse so that an unknown user can produce a
        /// real 404 status.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [Route("User/{userId}/ModulePermissions")]
        public async Task<IHttpActionResult> GetUserModulePrivileges(int userId)
        {
            // Needs Users read permission at level 2 on top of the owned-organisations check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // ConfigureAwait(false) resumes off the request context, so nothing after this line
            // may rely on HttpContext.Current.
            var users = await usersbll.GetModulePermissionsByUserId(userId).ConfigureAwait(false);

            // Only USER_DOES_NOT_EXIST and DATA_NOT_FOUND errors become 404. Every other error is
            // still returned with 200 inside the BaseResponse body.
            if (users.Status == ResponseStatus.Error && (users.ErrorCode == ErrorCode.USER_DOES_NOT_EXIST || users.ErrorCode == ErrorCode.DATA_NOT_FOUND))
            {
                // The 404 body is an anonymous object with ErrorCode, Status and Message, not the
                // full BaseResponse, so Data is never sent on this path.
                return Content(HttpStatusCode.NotFound, new { ErrorCode = users.ErrorCode, Status = ResponseStatus.Error, users.Message });
            }
            // Success and non-404 errors both go out as 200 OK with the BLL response as the body.
            return Ok(users);
        }

        /// <summary>
        /// This API exports all users to csv
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Users/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public async Task<BaseResponse> ExportUsers(bool Export, [FromBody] UsersFilter userFilter)
        {
            // The Export flag is bound but never passed on; the export is driven by userFilter
            // alone.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.ExportUsers(userFilter);
        }

        /// <summary>
        /// This API exports all Portal users to csv
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("PortalUsers")]
        public BaseResponse ExportPortalUsers(bool Export, UsersFilter usersFilter)
        {
            // The Export flag is not forwarded here either. usersFilter carries OrgId for the
            // query-based organisation check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.ExportPortalUsers(usersFilter);
        }

        /// <summary>
        /// This method gets the user details 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        public async Task<BaseResponse> Get(int id, [FromUri] int? orgid = null)
        {

            // orgid is optional and passed as null when absent, leaving the BLL to resolve the
            // user without an organisation scope.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetById(id, orgid);
        }

        /// <summary>
        /// This API updates the user details
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]

        public BaseResponse Put(UserDBO user)
        {
            // Only a valid token is required, with no module or organisation attribute. Which user
            // gets updated comes from the body.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.UpdateUserDetails(user);
        }

        /// <summary>
        /// This API updates the portal user details
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PortalUsers/{userId}")]
        public BaseResponse UpdatePortalUserAllDetails(int orgId, int userId, UserDBO user)
        {
            // orgId and userId from the route are passed separately from the body, so the BLL
            // receives both the route ids and whatever ids the body holds.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.UpdatePortalUserDetails(orgId, userId, user);
        }

        /// <summary>
        /// This API updates the user details
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.RESOURCE_OWNER)]        
        [Route("Users/{id}/Location")]
        public BaseResponse UpdateLocationDetails(UserDBO user)
        {
            // RESOURCE_OWNER is the only attribute here. The {id} route token is not bound as a
            // parameter; the user to update comes from the body.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.UpdateUserLocationDetails(user);
        }

        /// <summary>
        /// This API deletes the Portal User Details
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("PortalUsers/{userId}")]
        public BaseResponse DeletePortalUser(int userId, int OrgId)
        {
            // Deleting requires Update level 2 on "Users", not a separate delete level. OrgId
            // comes from the query string.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.DeletePortalUser(userId, OrgId);
        }

        /// <summary>
        /// This API deletes the All User Type Details
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Update = 2)]
        [VersioningMiddleware(ModuleName = "Users")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("AllUserTypes/{userId}")]
        public BaseResponse DeleteAllUserTypes(int userId, int OrgId)
        {
            // Same checks as DeletePortalUser, plus VersioningMiddleware for the "Users" module.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.DeleteAllUserTypes(userId, OrgId);
        }

        /// <summary>
        /// This API deletes the App User Details
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("AppUsers/{userId}")]
        public BaseResponse DeleteAppUser(int userId, int OrgId)
        {
            // Dispatches to the role-aware app-user delete in the BLL, not to DeletePortalUser.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.DeleteAppUserByRole(userId, OrgId);
        }

        /// <summary>
        /// This API deletes user data from the data base
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Users/{userId}/DeleteAll")]
        public BaseResponse DeleteUserData(int userId)
        {
            // Removes all data for the given user, guarded only by token validation.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.DeleteUserData(userId);
        }

        /// <summary>
        /// This API exports all user data into a zip
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.CONNECTED_ORGS, true)]
        [Route("Users/{id}/ExportAll")]
        public BaseResponse ExportUserData(bool Export)
        {
            // Neither the Export flag nor the {id} route value is passed on. The BLL works from
            // CurrentUserDetails.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.ExportUserData();
        }

        /// <summary>
        /// This API changes the user password for web
        /// </summary>
        /// <param name="passwordUpdateRequest"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Users/{id}/ChangePassword")]
        public BaseResponse ChangePassword(PasswordUpdateRequest passwordUpdateRequest)
        {
            // Web password change. The {id} route token is not bound; the request body carries
            // what the BLL needs.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.ChangePassword(passwordUpdateRequest);
        }

        /// <summary>
        /// This API changes the user password for portal
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="passwordUpdateRequest"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Admin-Portal/Users/{userId}/ChangePassword")]
        public BaseResponse AdminPortalChangePassword(int userId, PasswordUpdateRequest passwordUpdateRequest)
        {
            // Admin portal variant. The target userId comes from the route, unlike the web route
            // above.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.AdminPortalChangePassword(userId, passwordUpdateRequest);
        }

        /// <summary>
        /// This API maps user to organisation
        /// </summary>
        /// <param name="request">
        /// </param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users")]
        public async Task<BaseResponse> JoinOrganisation(OrganisationJoinRequest request)
        {
            // The orgId route token is checked by UserOrganisationAccess, but only the body
            // request is passed on.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.JoinOrganisation(request);
        }

        /// <summary>
        /// This API updates the organisation status for the user
        /// </summary>
        /// <param name="userOrganisation"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users/{userId}")]
        public BaseResponse VerifyUserOrganisation(UserOrganisationDBO userOrganisation)
        {
            // Requires ORG_OWNER. The route's orgId and userId are not bound separately; the
            // body's UserOrganisationDBO is what the BLL gets.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.VerifyUserOrganisation(userOrganisation);
        }

        /// <summary>
        /// This API gets the user organisation for the user
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2, AllowSelfAccess = true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users/{userId}")]
        public async Task<BaseResponse> GetUserOrganisation(int orgId, int userId)
        {
            // The BLL takes userId first and orgId second, the reverse of the route order.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // AllowSelfAccess on the attribute above lets callers read their own record without
            // Users read permission.
            return await usersbll.GetUserOrganisation(userId, orgId);
        }


        /// <summary>
        /// This API gets the incident sites for the user
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users/{userId}/incidentsites")]
        public async Task<BaseResponse> GetUserIncidentSites(int orgId, int userId)
        {
            // Same reversed argument order as GetUserOrganisation: userId, then orgId.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetUserIncidentSites(userId, orgId);
        }

        /// <summary>
        /// This API uploads the user profile picture
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.RESOURCE_OWNER)]
        [Route("Users/{Id}/UpdatePicture")]
        public BaseResponse UpdatePicture(int Id)
        {
            // The picture itself is read by the BLL from the request, not bound here, so only Id
            // is passed.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.UpdatePicture(Id);
        }

        /// <summary>
        /// This method gets all the list of  users
        /// </summary>
        /// <param name="usersFilter"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("PortalUsers")]
        public async Task<BaseResponse> GetPortalUsers([FromUri] UsersFilter usersFilter)
        {
            // Query-bound filter, with OrgId read from the query string by the organisation check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetPortalUsers(usersFilter);
        }

        /// <summary>
        /// This API allows to add user to organisation
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AddUser")]
        public async Task<BaseResponse> AddUser(int orgId, AddUserRequest request)
        {
            // orgId from the route is passed explicitly next to the request body.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.AddUser(orgId, request);
        }

        /// <summary>
        /// This API allows to add user to organisation
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AddAppUser")]
        public BaseResponse AddAppUser(AddUserRequest request)
        {
            // Unlike AddUser, orgId is not passed on; only the body goes to the BLL.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.AddAppUser(request);
        }

        /// <summary>
        /// This API adds all user types to the user
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNER_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [VersioningMiddleware(ModuleName = "Users")]
        [Route("Organisations/{orgId}/AddAllUserTypes")]
        public async Task<BaseResponse> AddAllUserTypes(AddAllUserTypeRequest request)
        {
            // OWNER_ORGS, Create level 2 and Users versioning all apply before the BLL call.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.AddAllUserTypes(request);
        }

        /// <summary>
        /// This API update all user types for the user
        /// </summary>
        /// <param name="request"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [VersioningMiddleware(ModuleName = "Users")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AddAllUserTypes/{userId}")]
        public async Task<BaseResponse> UpdateAllUserTypesDetails(AddAllUserTypeRequest request, int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The request comes before userId here, the reverse of the route order.
            return await usersbll.UpdateAllUserTypes(request, userId);
        }

        /// <summary>
        /// This API creates a domain user
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNER_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [VersioningMiddleware(ModuleName = "Users")]
        [Route("Organisations/{orgId}/DomainUsers")]
        public async Task<BaseResponse> CreateDomainUser(int orgId, AddAllUserTypeRequest request)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Creating a domain user shares the AddAllUserTypeRequest body type with
            // AddAllUserTypes.
            return await usersbll.CreateDomainUser(orgId, request);
        }

        /// <summary>
        /// This API update a domain user for the user
        /// </summary>
        /// <param name="request"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [VersioningMiddleware(ModuleName = "Users")]
        [Route("Organisations/{orgId}/DomainUsers/{userId}")]
        public async Task<BaseResponse> UpdateDomainUser(int orgId, int userId, AddAllUserTypeRequest request)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The BLL signature is (orgId, request, userId), which differs from this action's
            // parameter order.
            return await usersbll.UpdateDomainUser(orgId, request, userId);
        }


        /// <summary>
        /// This API adds the app user to organisation
        /// </summary>
        /// <param name="request"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Users", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AppUser/{userId}")]
        public BaseResponse UpdateAppUserAllDetails(AddUserRequest request, int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route's orgId is checked by the attribute but not passed on; only request and
            // userId are.
            return usersbll.UpdateAppUser(request, userId);
        }


        /// <summary>
        /// This API to import users
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/ImportUsers")]
        public async Task<BaseResponse> ImportUsers(int orgId)
        {
            // The import file is read by the BLL from the request, so only orgId is passed.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.ImportUsers(orgId);
        }

        /// <summary>
        /// This method gets the users involved for inapp
        /// </summary>
        /// <param name="usersFilter"></param>
        /// <returns>BaseResponse</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("AppFilterUsers")]
        public async Task<BaseResponse> GetUsersforAppFilter([FromUri] UsersInvolvedFilter usersFilter)
        {
            UsersBLL bll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Unlike GetUsersInvolvedDetails, this needs no Users read permission, only token and
            // organisation checks.
            return await bll.GetUsersforAppFilter(usersFilter);
        }

        /// <summary>
        /// This method gets the users and their batches
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.RESOURCE_OWNER)]
        [Route("Users/{userId}/Courses")]
        public BaseResponse GetActiveAndCompleteBatchesUsers(int userId)
        {
            // RESOURCE_OWNER limits this to the owner of userId.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetActiveAndCompleteBatchesUsers(userId);
        }

        /// <summary>
        /// This API inserts the azure user
        /// </summary>
        /// <param name="azureUser"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("AzureUser")]
        public async Task<BaseResponse> InsertAzureUser(AzureUserDBO azureUser)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only token validation guards this insert.
            return await usersbll.InsertAzureUser(azureUser);
        }

        /// <summary>
        /// This API deletes the app user preference for user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="preferenceId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("User/{userId}/Preferences/{preferenceId}")]
        public BaseResponse DeletePreference(int userId, int preferenceId)
        {
            // Preference routes are guarded by token validation only, with no organisation
            // attribute.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.DeletePreference(userId, preferenceId);
        }

        /// <summary>
        /// This API gets all the preferences of App user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("User/{userId}/Preferences")]
        public BaseResponse GetAllAppUserPreferences(int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetAllAppUserPreferences(userId);
        }

        /// <summary>
        /// This API gets the app user preference for user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="preferenceId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("User/{userId}/Preferences/{preferenceId}")]
        public BaseResponse GetSinglePreferenceById(int userId, int preferenceId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetSinglePreferenceById(userId, preferenceId);
        }

        /// <summary>
        /// This API create app user preference for user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="appUserPreferences"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("User/{userId}/Preferences")]
        public BaseResponse CreateAppUserPreferences(AppUserPreferenceDBO appUserPreferences, int userId)
        {
            // The body comes before userId in the BLL call.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.CreateAppUserPreferences(appUserPreferences, userId);
        }

        /// <summary>
        /// This API gets all users drop down
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="usersDropDownFilter"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/Users/DropDown")]
        public BaseResponse GetUsersDropDownByOrganisationId(int orgId, [FromUri] UserDropDownModuleFilter usersDropDownFilter)
        {
            // The same BLL method also serves the admin portal dropdown below, under different
            // authorisation.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetUsersDropDownByOrganisationId(orgId, usersDropDownFilter);
        }

        /// <summary>
        /// This API to Upload Associated Media of Users
        /// </summary>
        /// <returns>BaseResponse</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Users/{id}/UploadUsersAssociatedMedia")]
        public BaseResponse UploadUsersAssociatedMedia(int id)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Media files are read from the request by the BLL; only the user id is passed.
            return usersbll.InsertUsersAssociatedDocumentsAndPhotos(id);
        }

        /// <summary>
        /// This API to get field staff and App Users
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="companyId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/FieldStaffAndAppUsers")]
        public async Task<BaseResponse> GetFieldStaffAndAppUsers(int orgId, [FromUri] int? companyId = null, [FromUri] List<int> siteIds = null, [FromUri] int? role = null)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // companyId, siteIds and role are optional. They reach the BLL as null when left out
            // of the query.
            return await usersbll.GetFieldStaffAndAppUsers(orgId, companyId, siteIds, role);
        }


        /// <summary>
        /// This API to get logged in user details 
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/UserDetails")]
        public async Task<BaseResponse> GetUserDetails(int orgId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The user is taken from CurrentUserDetails, so only orgId is passed.
            return await usersbll.GetUserDetails(orgId);
        }

        /// <summary>
        /// This API gets all users trainings dropdown
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="usersDropDownFilter"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/TrainingUsers")]
        public BaseResponse GetTrainingUsers(int orgId, [FromUri] UserDropDownFilter usersDropDownFilter)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Uses UserDropDownFilter, not the UserDropDownModuleFilter taken by the general
            // dropdown.
            return usersbll.GetTrainingUsers(orgId, usersDropDownFilter);
        }

        /// <summary>
        /// This API gets the users by job types and company
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="companyId"></param>
        /// <param name="jobTypeIds"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/UsersByJobTypesAndCompany")]
        public async Task<BaseResponse> GetUsersByJobTypesAndCompany(int orgId, [FromUri] int companyId, [FromUri] List<int> jobTypeIds)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // companyId is a required query value. jobTypeIds binds from repeated query keys and
            // may be empty.
            return await usersbll.GetUsersByJobTypesAndCompany(orgId, companyId, jobTypeIds);
        }

        /// <summary>
        /// This API gets the user active job types
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns>List of Active Job Types</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/User/{userId}/JobTypes")]
        public async Task<BaseResponse> GetActiveJobTypesByUserId(int orgId, int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns the user's active job types within orgId.
            return await usersbll.GetActiveJobTypesByUserId(orgId, userId);
        }

        /// <summary>
        /// This API gets the user QR code pdf
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{userId}/QrcodeFile")]
        public async Task<BaseResponse> GetUserQrCodePdf(int orgId, int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // OWNED_ORGS is required to fetch the QR code PDF.
            return await usersbll.GetUserQrCodePdf(orgId, userId);
        }


        /// <summary>
        /// This method gets all portal users
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/PortalUsers")]
        public async Task<BaseResponse> GetAllPortalUsers(int orgId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Needs Users read level 2 as well as the organisation check.
            return await usersbll.GetAllPortalUsers(orgId);
        }


        /// <summary>
        /// This API to get users by organisation roleIds
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/OrganisationUsersByRoleId")]
        public async Task<BaseResponse> GetUsersByOrganisationRoleId(int orgId, [FromUri] List<int> roleIds)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // roleIds binds from repeated query keys and may be empty.
            return await usersbll.GetUsersByOrganisationRoleId(orgId, roleIds);

        }

        /// <summary>
        /// This API adds user multiple pictures
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [VersioningMiddleware(ModuleName = "Users")]
        [Route("User/{userId}/UserPictures")]
        [HttpPost]
        public BaseResponse AddUserMultiplePictures(int userId)
        {
            // Pictures are read from the request by the BLL; no organisation attribute applies.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.AddUserMultiplePictures(userId);
        }

        /// <summary>
        /// This API creates a dashboard
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <param name="dashboardDto"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{userId}/Dashboard")]
        public async Task<BaseResponse> CreateDashboard(int orgId, int userId, [FromBody] DashboardDTO dashboardDto)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The dashboard body binds from JSON, with orgId and userId from the route.
            return await usersbll.CreateDashboard(orgId, userId, dashboardDto);
        }

        /// <summary>
        /// This API update dashboard and its associated menu items, menus and report ids
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <param name="dashboardId"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{userId}/Dashboard/{dashboardId}")]
        public async Task<BaseResponse> UpdateDashboard(int orgId, int userId, int dashboardId, [FromBody] DashboardDTO dashboardDto)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // All three route ids go to the BLL along with the body.
            return await usersbll.UpdateDashboard(orgId, userId, dashboardId, dashboardDto);
        }

        /// <summary>
        /// This API gets the details of one dashboard and its menu items, menus and reports
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <param name="dashboardId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{userId}/Dashboard/{dashboardId}")]
        public async Task<BaseResponse> GetDashboard(int orgId, int userId, int dashboardId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Reads one dashboard scoped by organisation, user and dashboard id.
            return await usersbll.GetDashboard(orgId, userId, dashboardId);
        }

        /// <summary>
        /// This API gets all the dashboards details of user
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{userId}/Dashboards")]
        public async Task<BaseResponse> GetAllDashboards(int orgId, int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns every dashboard for the user in orgId.
            return await usersbll.GetAllDashboards(orgId, userId);
        }

        /// <summary>
        /// This API get the preferences list which are not the part of modules assigned to, the route depends on the mimetoModuleId passed
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="mimetoModuleId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AssignedToModulePreferences/{mimetoModuleId}")]
        public async Task<BaseResponse> GetAssignedToModulePreferences(int orgId, int mimetoModuleId, [FromUri] ModuleAssignedToPreferenceSortFilter sortFilter)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // sortFilter binds from the query and goes through unchanged.
            return await usersbll.GetAssignedToModulePreferencesAsync(orgId, mimetoModuleId, sortFilter);
        }

        /// <summary>
        /// Carries no Authorise attribute, so the query token is the only input. A non-empty Data
        /// is treated as a redirect URL; otherwise the response is a 400 with the BLL message.
        /// </summary>
        [HttpGet]
        [Route("Consent/Accept")]
        public async Task<IHttpActionResult> AcceptConsent([FromUri] string token)
        {
            // CurrentUserDetails is still passed even though no Authorise attribute runs for this
            // action.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            BaseResponse response = await usersbll.AcceptUserConsent(token);
            // Data?.ToString() covers a null Data, so a missing URL falls through to BadRequest.
            if (!string.IsNullOrEmpty(response.Data?.ToString()))
            {
                return Redirect(response.Data.ToString());
            }
            return BadRequest(response.Message);
        }

        /// <summary>
        /// Mirrors AcceptConsent: no Authorise attribute, redirect on a non-empty Data, 400
        /// otherwise.
        /// </summary>
        [HttpGet]
        [Route("Consent/Reject")]
        public async Task<IHttpActionResult> RejectConsent([FromUri] string token)
        {
            // CurrentUserDetails is still passed even though no Authorise attribute runs for this
            // action.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            BaseResponse response = await usersbll.RejectUserConsent(token);
            // Data?.ToString() covers a null Data, so a missing URL falls through to BadRequest.
            if (!string.IsNullOrEmpty(response.Data?.ToString()))
            {
                return Redirect(response.Data.ToString());
            }
            return BadRequest(response.Message);
        }

        /// <summary>
        /// Gets the user preferences by user id and organisation id.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/UserPreference")]
        public async Task<BaseResponse> GetUserPreferencesByUserIdAndOrgId(int orgId, [FromUri] UserGridPreferenceFilterParams userGridFilterParams)
        {
            // The user comes from CurrentUserDetails; the grid filter binds from the query.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetUserPreferencesByUserIdAndOrgId(orgId, userGridFilterParams);
        }

        /// <summary>
        /// Updates the user preference.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="userGridPreferences">The user grid preferences.</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/UserPreference/{userId}")]
        public async Task<BaseResponse> UpdateUserPreference(int orgId, int userId, UserGridPreferencesDTO userGridPreferences)
        {
            // userId from the route is passed explicitly alongside the preferences body.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.UpdateUserPreference(orgId, userId, userGridPreferences);
        }

        /// <summary>
        /// Gets the users by user type.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [Route("Organisation/{orgId}/Users")]
        public async Task<BaseResponse> GetUsersByUserType(int orgId)
        {
            // No UserOrganisationAccess attribute applies here, only token validation and Users
            // read level 2.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetUsersByUserType(orgId);
        }

        /// <summary>
        /// This method gets the user history
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Users/{userId}/History")]
        [MimetoAuthorise(ModuleName = "Users", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUserHistory(int orgId, int userId)
        {
            // Guarded by Users read level 2 and the organisation check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetUserHistoryAsync(orgId, userId);
        }

        /// <summary>
        /// This method gets the user document and photos
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Users/{userId}/HealthRecord")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUserHealthRecord(int orgId, int userId)
        {
            // Unlike GetUserHistory, this carries no MimetoAuthorise attribute.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetUserHealthRecordAsync(orgId, userId);
        }

        /// <summary>
        /// This API gets the users drop down by asset types
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users/AssetTypes/{assetTypeId}")]
        public async Task<BaseResponse> GetUsersByAssetTypesDropdown(int orgId, int assetTypeId, [FromUri] List<int> siteId, string moduleName = null)
        {
            // The organisation check runs against the Assets module, not Users. siteId binds from
            // repeated query keys, and moduleName may be null.
            UsersBLL bll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetUsersByAssetType(orgId, assetTypeId, siteId, moduleName);
        }

        /// <summary>
        /// Gets the user module types.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/Users/ModuleTypes")]
        public async Task<BaseResponse> GetUserModuleTypes(int orgId, [FromUri] UserModuleTypeFilterDto filter)
        {
            // The filter binds from the query string.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetUserModuleTypes(orgId, filter);
        }

        /// <summary>
        /// Gets all designations.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Designations")]
        public BaseResponse GetAllDesignations(int orgId)
        {
            // Designation routes use TOKEN_VALIDATION without the second Authorise argument, plus
            // the organisation check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetAllDesignations(orgId);
        }

        /// <summary>
        /// Gets the designation by identifier.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="designationId">The designation identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Designation/{designationId}")]
        public BaseResponse GetDesignationById(int orgId, int designationId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetDesignationById(orgId, designationId);
        }

        /// <summary>
        /// Creates the designation.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Designation")]
        public BaseResponse CreateDesignation(int orgId, [FromBody] DesignationRequest request)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The request body binds from JSON.
            return usersbll.CreateDesignation(orgId, request);
        }

        /// <summary>
        /// Updates the designation.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="designationId">The designation identifier.</param>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Designation/{designationId}")]
        public BaseResponse UpdateDesignation(int orgId, int designationId, [FromBody] DesignationRequest request)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // designationId from the route selects the record; the body supplies the new values.
            return usersbll.UpdateDesignation(orgId, designationId, request);
        }

        /// <summary>
        /// Deletes the designation.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="designationId">The designation identifier.</param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Designation/{designationId}")]
        public BaseResponse DeleteDesignation(int orgId, int designationId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Deletes the designation within orgId.
            return usersbll.DeleteDesignation(orgId, designationId);
        }

        /// <summary>
        /// This API gets all users drop down for admin portal
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="usersDropDownFilter"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY, true)]
        [Route("AdminPortal/Organisations/{orgId}/Users")]
        public BaseResponse GetUsersDropDownForAdminPortal(int orgId, [FromUri] UserDropDownModuleFilter usersDropDownFilter)
        {
            // ADMIN_ONLY replaces the organisation attribute, but this reuses the same BLL method
            // as GetUsersDropDownByOrganisationId.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return usersbll.GetUsersDropDownByOrganisationId(orgId, usersDropDownFilter);
        }

        /// <summary>
        /// This API gets all portal users drop down for admin portal
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="usersDropDownFilter"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/PortalUsers")]
        public BaseResponse GetPortalUsersDropDownForAdminPortal(int orgId, [FromUri] UserDropDownModuleFilter usersDropDownFilter)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No organisation attribute applies, only token validation.
            return usersbll.GetPortalUsersDropDownForAdminPortal(orgId, usersDropDownFilter);
        }

        /// <summary>
        /// This API gets all sections for the organisation
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns>List of sections</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Users", Read = 2, AllowSelfAccess = true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Sections")]
        public async Task<BaseResponse> GetOrganisationSections(int orgId)
        {
            // AllowSelfAccess lets callers without Users read permission still get through the MIMETO
            // check.
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await usersbll.GetOrganisationSections(orgId);
        }

        /// <summary>
        /// This API gets all notification sounds which are active
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("NotificationSounds")]
        public async Task<BaseResponse> GetAllNotificationSounds()
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Not scoped to an organisation.
            return await usersbll.GetAllNotificationSounds();
        }

        /// <summary>
        /// This API save the notification sound preferance for user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Users/{userId}/NotificationSound")]
        public async Task<BaseResponse> UpdateUserNotificationSound(int orgId, int userId, [FromBody] UserNotificationSoundDto request)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No organisation attribute applies; orgId and userId from the route go straight to
            // the BLL.
            return await usersbll.UpdateUserNotificationSound(orgId, userId, request);
        }

        /// <summary>
        /// This API gets all module notification preferences (Inapp, Email, SMS) for the user
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Users/{userId}/NotificationPreferences")]
        public async Task<BaseResponse> GetNotificationPreferences(int orgId, int userId)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The BLL takes (userId, orgId), the reverse of the route order.
            return await usersbll.GetNotificationPreferences(userId, orgId);
        }

        /// <summary>
        /// This API save all module notification preferences (Inapp, Email, SMS) for the user
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <param name="preferences"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Users/{userId}/NotificationPreferences")]
        public async Task<BaseResponse> SaveNotificationPreferences(int orgId, int userId, [FromBody] List<ModuleNotificationPreferenceDto> preferences)
        {
            UsersBLL usersbll = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The same reversed (userId, orgId) order as GetNotificationPreferences. The
            // preferences list binds from the JSON body.
            return await usersbll.SaveNotificationPreferences(userId, orgId, preferences);
        }
    }
}
