/*
 * Exposes the organisation endpoints of an ASP.NET Web API service and hands every request to
 * OrganisationBLL, which does all lookups, validation and persistence. Each action builds a new
 * OrganisationBLL from the CONNECTION_STRING connection string and the caller's
 * CurrentUserDetails, makes one call on it and returns that BaseResponse unchanged, so no
 * business-layer state is shared between requests. Access rules are declared per action with
 * attributes (Authorise, MimetoAuthorise, UserOrganisationAccess, AdminAuthorise,
 * VersioningMiddleware), and UserOrganisationAccess reads the organisation id from the route value
 * it names. The only logic of its own is parameter binding, a health check read from app settings,
 * and request objects built for the workflow GET overloads.
 */
using AutoMapper;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.Organisations;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// CurrentUserDetails comes from BaseController and is passed with the connection string to
    /// every OrganisationBLL built here. Several routes are served by two actions: GET
    /// Organisations, GET Dashboard/Organisations, the UpdatePicture route, and the transitions and
    /// startable-state routes. Web API tells those pairs apart by HTTP verb or by which query
    /// parameters a request carries, so renaming a parameter or changing a verb can send requests
    /// to a different action.
    /// </summary>
    public class OrganisationsController : BaseController
    {
        #region GET METHODS 
        /// <summary>
        /// Get all organisations
        /// </summary>
        /// <param name="IsPublic">true for public organisations and false for patners </param>
        /// <returns cref="OrganisationDBO">Returns the list of organisation</returns>
        [HttpGet]
        [Route("Organisations")]
        public BaseResponse GetAllOrgs(bool? IsPublic, [FromUri] FilterOrganisation organisationFilter)
        {
            //Fetching data from organisation Business Logic Layer
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No Authorise attribute is declared here. GetOwnedOrgs also answers GET
            // Organisations, and Web API picks between the two by the query parameters present.
            // IsPublic may be null and is forwarded unchanged, as is the FilterOrganisation bound
            // from the query string.
            return orgBLL.GetAllOrgs(IsPublic, organisationFilter);
        }

        /// <summary>
        /// Lists organisations for the dashboard using a DashboardFilter bound from the query
        /// string. ExportOrganisation shares this route but also needs an Export query value, and
        /// that required value is what separates the two actions.
        /// </summary>
        [HttpGet]
        [Route("Dashboard/Organisations")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        public async Task<BaseResponse> GetOrgsForDashboard([FromUri]DashboardFilter filter)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The BaseResponse built by GetOrgsForDashboard is awaited and returned as it is, with
            // no extra mapping in the controller.
            var response = await orgBLL.GetOrgsForDashboard(filter);
            return response;
        }

        /// <summary>
        /// returns the list of Timezone
        /// </summary>
        /// <returns>returns list of Timezone</returns>
        [HttpGet]
        [Route("Dashboard/Timezones")]
        public BaseResponse GetTimezones()
        {
            // No Authorise attribute is declared, so the call reaches GetTimezones with whatever
            // CurrentUserDetails holds for this request.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.GetTimezones();
        }

        /// <summary>
        /// Gets the organisation by id.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns>Returns the organisation against the orgid</returns>
        [HttpGet]
        [Route("Dashboard/Organisation/{orgId}")]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        public async Task<BaseResponse> GetOrgByIdForDashboard(int orgId)
        {
            // Token validation and MimetoAuthorise VIEW read access on the Organisations module
            // are declared. Unlike GetOrgById, no UserOrganisationAccess check is declared, so
            // orgId goes to the dashboard lookup as given.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetOrgByIdForDashboard(orgId);
            return response;
        }

        /// <summary>
        /// Gets the organisation by identifier.
        /// </summary>
        /// <param name="orgId">The org id.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetOrgById(int orgId)
        {
            // orgId is both the action parameter and, through RequestPropertyName, the route value
            // checked by UserOrganisationAccess. The parameter name, the {orgId} route token and
            // the attribute string must therefore stay identical.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetOrgById(orgId);
            return response;
        }

        /// <summary>
        /// Gets the owned organisations.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns>Returns the list of organisation against which user is an Owner</returns>
        [HttpGet]
        [Authorise(AuthType.OWNER_ORGS, false)]
        [Route("Organisations")]
        public async Task<BaseResponse> GetOwnedOrgs([FromUri] int? orgId = null)
        {
            // orgId is optional. When the query string leaves it out, null is forwarded unchanged
            // to GetOwnedOrgsAsync. OWNER_ORGS authorisation is declared.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetOwnedOrgsAsync(orgId);
            return response;
        }
        #endregion

        #region POST METHODS
        /// <summary>
        /// PUT and POST on this route both end in OrganisationBLL.UpdatePicture. They differ only
        /// in the declared Authorise type: TOKEN_VALIDATION here, ORG_OWNER on AddPicture. No body
        /// is bound, and only the route Id is forwarded.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{Id}/UpdatePicture")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "Id",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdatePicture(int Id)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdatePicture(Id);
        }
        /// <summary>
        /// POST form of the picture update. It has the same business call and the same
        /// UserOrganisationAccess check on Id as UpdatePicture, but declares ORG_OWNER
        /// authorisation.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [Route("Organisations/{Id}/UpdatePicture")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "Id",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse AddPicture(int Id)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdatePicture(Id);
        }

        /// <summary>
        /// Gets the connected organisations.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns>Returns the list of connected organisation against which user is an Owner or connected user</returns>
        [HttpGet]
        [Authorise(AuthType.RESOURCE_OWNER, false)]
        [Route("Users/{Id}/Organisations")]
        public async Task<BaseResponse> GetOrganisationsByUserId(int Id, bool? isAttendanceEnabled = null, [FromUri] bool? fieldStaff = null, [FromUri] int? orgId = null)
        {
            // The route Id is a user id, not an organisation id, and RESOURCE_OWNER authorisation
            // is declared on it. Arguments are passed in a different order from the parameter
            // list: fieldStaff goes before isAttendanceEnabled. Reordering either list without the
            // other would swap the two filters silently, because both are bool?.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetConnectedOrgsByUserIdAsync(Id, fieldStaff, isAttendanceEnabled, orgId);
            return response;
        }



        /// <summary>
        /// Updates the Visiblity of the organisation.
        /// </summary>
        /// <param name="organisation">The organisation request object</param>
        /// <returns>Returns the success message</returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [Route("Organisations/{orgId}/UpdateVisiblity")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateVisiblity(OrganisationDBO organisation)
        {
            // The route orgId is consumed by the UserOrganisationAccess check and is not passed
            // in, so UpdateVisiblity works from the OrganisationDBO body alone.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdateVisiblity(organisation);
        }

        /// <summary>
        /// Updates whether the organisation can resolve incidents.
        /// </summary>
        /// <param name="organisation">The organisation request object</param>
        /// <returns>Returns the success message</returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [Route("Organisations/{orgId}/UpdateCanResolveIncidents")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateCanResolveIncidents(OrganisationDBO organisation)
        {
            // Built like UpdateVisiblity: ORG_OWNER and ADD access are declared, the route orgId
            // is checked by UserOrganisationAccess, and only the body reaches
            // UpdateCanResolveIncidents.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdateCanResolveIncidents(organisation);
        }

        /// <summary>
        /// Updates whether incidents can be closed for the organisation.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="enableIncidentToClose">The enable incident to close flag.</param>
        /// <returns>Returns the success message</returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [Route("Organisations/{orgId}/UpdateEnableIncidentToClose")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateIsIncidentClosed(int orgId, [FromUri] bool? enableIncidentToClose)
        {
            // Unlike the body-based updates, this one takes its flag from the query string and
            // forwards the route orgId with it. A request without enableIncidentToClose forwards
            // null.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdateIsIncidentClosed(orgId, enableIncidentToClose);
        }

        /// <summary>
        /// Updates the geo fence of the organisation.
        /// </summary>
        /// <param name="request">The organisation request object</param>
        /// <returns>Returns the success message</returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [Route("Organisations/{orgId}/UpdateGeoFence")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateGeoFence(OrganisationDBO request)
        {
            // The geo fence values travel in the OrganisationDBO body, which is forwarded whole.
            // The route orgId serves the declared access check.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdateGeoFence(request);
        }

        /// <summary>
        /// Gets the field staff organisations.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns>Returns the list of field staff organisation where the user is field staff</returns>
        [HttpGet]
        [Authorise(AuthType.RESOURCE_OWNER, false)]
        [Route("Users/{Id}/FieldStaffOrganisations")]
        public async Task<BaseResponse> GetFieldStaffOrganisations(int Id)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route Id names the user whose field staff organisations are returned. The
            // RESOURCE_OWNER authorisation declared on it is the only access rule here.
            var response = await orgBLL.GetFieldStaffOrganisations(Id);
            return response;
        }

        /// <summary>
        /// Gets the orgs with field staff and portal user role.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>List of organisations where user is both Field staff and Portal user</returns>
        [HttpGet]
        [Authorise(AuthType.RESOURCE_OWNER, false)]
        [Route("Users/{userId}/FieldStaffAndPortalUserRoleOrganisations")]
        public async Task<BaseResponse> GetOrgsWithFieldStaffAndPortalUserRole(int userId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // userId from the route is forwarded unchanged. The result covers organisations where
            // that user holds both roles, according to the documented return value.
            var response = await orgBLL.GetOrgsWithFieldStaffAndPortalUserRole(userId);
            return response;
        }

        /// <summary>
        /// orgId is bound from the route so the UserOrganisationAccess check can read it. Only the
        /// CreateMimetoModuleRequestDBO body reaches CreateMimetoModule.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [Route("Organisations/{orgId}/MimetoModules")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse CreateMimetoModule(int orgId, [FromBody] CreateMimetoModuleRequestDBO request)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.CreateMimetoModule(request);
        }

        /// <summary>
        /// Organisations the API tokens.
        /// </summary>
        /// <param name="apiToken">The API token.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [Route("Organisations/{Id}/APITokens")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "Id",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse APITokens(APITokenDBO apiToken)
        {
            // The APITokenDBO body is forwarded whole. The route Id is named in
            // RequestPropertyName and is used only for the access check.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.APITokens(apiToken);
        }

        /// <summary>
        /// Gets the API tokens.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("APITokens")]
        public BaseResponse GetAPITokens()
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No organisation id is taken. The only caller data GetAPITokens receives is the
            // CurrentUserDetails given to the constructor, under the declared OWNED_ORGS
            // authorisation.
            var response = orgBLL.GetAPITokens();
            return response;
        }

        /// <summary>
        /// Creates the organisation settings.
        /// </summary>
        /// <param name="orgSettings">The organisation settings.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [VersioningMiddleware(ModuleName = "Organisations")]
        [Route("Organisations/{orgId}/OrganisationSettings")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse CreateOrganisationSettings(OrganisationSettings orgSettings)
        {
            // VersioningMiddleware is declared alongside the ORG_OWNER and ADD checks. The
            // OrganisationSettings body is forwarded as it is.
            var orgSettingsBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgSettingsBLL.CreateOrganisationSettings(orgSettings);
        }

        /// <summary>
        /// gets the organisation settings data for the logged in user.
        /// </summary>
        /// <returns>list of organisation settings data</returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, false)]
        [Route("OrganisationSettings")]
        public BaseResponse Get()
        {
            var orgSettingsBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The method is named Get and has no parameters, so it answers GET
            // OrganisationSettings. Like GetAPITokens it passes no id and relies on the
            // CurrentUserDetails given to the business layer.
            var response = orgSettingsBLL.GetOrganisationSettings();
            return response;
        }

        /// <summary>
        /// Updates the organisation settings.
        /// </summary>
        /// <param name="orgSettings">The organisation settings.</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [VersioningMiddleware(ModuleName = "Organisations")]
        [Route("Organisations/{orgId}/OrganisationSettings/{organisationsettingid}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateOrganisationSettings(OrganisationSettings orgSettings)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The {organisationsettingid} route token is not bound to any parameter. Only the
            // OrganisationSettings body and the orgId access check carry identifiers into this
            // call.
            return orgBLL.UpdateOrganisationSettings(orgSettings);
        }

        /// <summary>
        /// gets the organisation settings data for the logged in user.
        /// </summary>
        /// <returns>list of organisation settings data</returns>
        [HttpGet]
        [Authorise(AuthType.ORG_CONNECTED, false)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Organisations/{orgId}/OrganisationSettings")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetOrganisationSettings()
        {
            var orgSettingsBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // GetOrganisationIdSettings is called with no arguments even though the route carries
            // orgId. That value is consumed by the declared ORG_CONNECTED, VIEW and
            // UserOrganisationAccess checks.
            var response = await orgSettingsBLL.GetOrganisationIdSettings();
            return response;
        }
        #endregion

        #region SEARCH METHODS
        /// <summary>
        /// Gets the organisations data.
        /// </summary>
        /// <param name="orgFilter">The org filter.</param>
        /// <returns>Returns the list of filtered organisations</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("OrganisationsData")]
        public BaseResponse GetOrganisationsData([FromUri] OrganisationFilter orgFilter)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // OrganisationFilter is bound from the query string. It is a different type from the
            // FilterOrganisation used by GetAllOrgs, so a new filter field must be added to the
            // type this route uses.
            var response = orgBLL.GetOrganisationsData(orgFilter);
            return response;
        }
        #endregion

        /// <summary>
        /// Returns languages, optionally for one organisation. When orgId is absent from the query
        /// string, null is forwarded to GetLanguages.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Languages")]
        public async Task<BaseResponse> GetLanguages([FromUri] int? orgId = null)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetLanguages(orgId);
            return response;
        }

        /// <summary>
        /// Updates the payment details.
        /// </summary>
        /// <param name="organisation">The organisation.</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [Route("Organisations/{id}/UpdatePaymentDetails")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "id",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdatePaymentDetails([FromBody] OrganisationDBO organisation)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route token here is lowercase {id}, and RequestPropertyName is set to match it.
            // A rename must change both. The body is forwarded alone to UpdatePaymentDetails.
            return orgBLL.UpdatePaymentDetails(organisation);
        }

        /// <summary>
        /// Inserts the field staff record of the organisation.
        /// </summary>
        /// <param name="organisation">The organisation field staff request object</param>
        /// <returns>Returns the success message</returns>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [VersioningMiddleware(ModuleName = "Organisations")]
        [Route("Organisations/{orgId}/FieldStaff")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse InsertFieldStaffRecord([FromBody] OrganisationFieldStaffDBO organisation)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The body binds to OrganisationFieldStaffDBO, not OrganisationDBO, and goes to
            // InsertFieldStaff. The route orgId serves only the declared access and versioning
            // attributes.
            return orgBLL.InsertFieldStaff(organisation);
        }

        /// <summary>
        /// Deletes the organisation.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns>Returns the status bool value as True/False </returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [VersioningMiddleware(ModuleName = "Organisations")]
        [Route("Organisations/{orgId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                    RequestPropertyName = "orgId",
                                    PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse DeleteOrganisation(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Authorisation is declared as TOKEN_VALIDATION rather than ORG_OWNER. The restriction
            // to a particular organisation comes from UserOrganisationAccess on {orgId}, with
            // VersioningMiddleware also declared. The BaseResponse from DeleteOrganisation is
            // returned unchanged.
            var response = orgBLL.DeleteOrganisation(orgId);
            return response;
        }

        /// <summary>
        /// Updates the dashboard.
        /// </summary>
        /// <param name="orgDetails">The org details.</param>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpPut]
        [Route("Dashboard/UpdateOrganisation/{orgId}")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Organisations",
                              Create = (int)MimetoAccessLevelEnum.ADD)]
        public async Task<BaseResponse> UpdateDashboard(OrganisationDBO orgDetails, int orgId)
        {
            var locationsBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This method and AdminUpdateOrganisation both call UpdateDashboardDetails. This route
            // is guarded by token validation and ADD access, the admin route by ADMIN_ONLY and
            // AdminAuthorise. A change to UpdateDashboardDetails therefore affects both routes.
            var response = await locationsBLL.UpdateDashboardDetails(orgDetails, orgId);
            return response;
        }

        /// <summary>
        /// Updates the severity.
        /// </summary>
        /// <param name="severity">The severity details.</param>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpPut]
        [Route("Organisations/{orgId}/UpdateSeverity")]
        [Authorise(AuthType.OWNER_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                              Create = (int)MimetoAccessLevelEnum.ADD)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                    RequestPropertyName = "orgId",
                                    PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateSeverity(SeverityDBO severity, int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The SeverityDBO body and the route orgId are both forwarded, so the business layer
            // receives the organisation id from the route that UserOrganisationAccess checked.
            var response = orgBLL.UpdateSeverity(severity, orgId);
            return response;
        }

        /// <summary>
        /// Read-only list of severities for the route organisation. Token validation and the
        /// UserOrganisationAccess check on orgId are declared.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Severities")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                    RequestPropertyName = "orgId",
                                    PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetSeverities(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = orgBLL.GetSeverities(orgId);
            return response;
        }

        /// <summary>
        /// Health probe with no authorisation attributes that never touches the business layer. It
        /// reports only the HEART_BEAT app setting.
        /// </summary>
        [HttpGet]
        [Route("Health")]
        public BaseResponse GetHealth()
        {
            // The response starts as Fail, so any exception below leaves it failed. Status becomes
            // Success only after the setting has parsed and Data has been set.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // bool.Parse accepts true or false in any letter case, with surrounding white
                // space allowed, so "True" gives HeartBeat = true. An absent key yields null and
                // throws ArgumentNullException, and a value such as "1" throws FormatException;
                // both land in the catch.
                response.Data = new { HeartBeat = bool.Parse(ConfigurationManager.AppSettings.Get("HEART_BEAT")) };
                response.Status = ResponseStatus.Success;
            }
            catch
            {
                // The catch takes every exception and only sets a message, so the caller gets a
                // normal BaseResponse with Fail status rather than an HTTP error.
                response.Message = "Error occured while getting the HEART_BEAT value.";
            }
            return response;
        }

        /// <summary>
        /// Updates the enable assigned to. 
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="org">The organisation request object</param>
        /// <returns>Returns the success message</returns>
        [HttpPut]
        [Authorise(AuthType.OWNER_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [Route("Organisations/{orgId}/UpdateEnableAssignedTo")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                    RequestPropertyName = "orgId",
                                    PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateEnableAssignedTo(int orgId, [FromUri] OrganisationDBO org)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // org is bound from the query string and only its EnableAssignedTo value is forwarded,
            // together with the route orgId. Any other OrganisationDBO fields in the query have no
            // effect here.
            var response = orgBLL.UpdateEnableAssignedTo(orgId, org.EnableAssignedTo);
            return response;
        }

        /// <summary>
        /// Runs the database data updates of a sprint.
        /// </summary>
        /// <param name="sprintNumber">The sprint number.</param>
        /// <returns>Returns the success message</returns>
        [HttpPost]
        [Authorise(AuthType.ADMIN_ONLY, true)]
        [Route("Sprint/{sprintNumber}/DBDataUpdates")]
        public async Task<BaseResponse> DBDataUpdate(string sprintNumber)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // sprintNumber is a string route value, forwarded unchanged to DBDataUpdate under the
            // declared ADMIN_ONLY authorisation.
            var response = await orgBLL.DBDataUpdate(sprintNumber);
            return response;
        }

        /// <summary>
        /// Gets the field staffs.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns>Returns the Field Staff stats</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Organisation/{orgId}/FieldstaffsStats")]
        public BaseResponse GetFieldStaffStats(int orgId)
        {
            var locationsBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This route uses the singular Organisation prefix. Only token validation and VIEW
            // access are declared, with no UserOrganisationAccess check on orgId.
            var response = locationsBLL.GetFieldStaffStats(orgId);
            return response;
        }

        /// <summary>
        /// Gets the divisions.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns>Returns the Division stats</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Organisation/{orgId}/DivisionStats")]
        public BaseResponse GetDivisionStats(int orgId)
        {
            var locationsBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Declares the same access rules as GetFieldStaffStats. orgId is forwarded unchanged
            // to GetDivisionStats.
            var response = locationsBLL.GetDivisionStats(orgId);
            return response;
        }

        /// <summary>
        /// Gets the Modules.
        /// </summary>
        /// <returns>Returns the Org Modules</returns>
        [HttpGet]
        [Route("Modules")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public BaseResponse GetOrganisationModules([FromUri]bool? sortByAsc = null)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // sortByAsc is optional. When it is absent, null is forwarded and
            // GetOrganisationModules sets the order.
            var response = orgBLL.GetOrganisationModules(sortByAsc);
            return response;
        }


        /// <summary>
        /// Gets the Org Modules.
        /// </summary>
        /// <returns>Returns the Org Modules</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisation/{orgId}/Modules")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                 RequestPropertyName = "orgId",
                                 PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetModulesByOrganisation(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route orgId is checked by UserOrganisationAccess and then passed to
            // GetModulesByOrganisationId.
            var response = await orgBLL.GetModulesByOrganisationId(orgId);
            return response;
        }
        /// <summary>
        /// No Authorise attribute is declared. The request goes straight to GetIndustryTypes with
        /// whatever CurrentUserDetails holds.
        /// </summary>
        [HttpGet]
        [Route("IndustryTypes")]
        public BaseResponse GetIndustryTypes()
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.GetIndustryTypes();
        }

        /// <summary>
        /// returns the list of packages
        /// </summary>
        /// <returns>returns list of packages</returns>
        [HttpGet]
        [Route("Packages/List")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public BaseResponse GetAllPackages()
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Token validation is the only declared rule, and no organisation id is involved.
            var response = orgBLL.GetAllPackages();
            return response;
        }


        /// <summary>
        /// Updates the Organisation Banner.
        /// </summary>
        /// <param name="orgId">The organisation id</param>
        /// <returns></returns>
        [HttpPut]
        [Route("Organisations/{orgId}/UpdateOrganisationBanner")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Organisations",
                                   Create = (int)MimetoAccessLevelEnum.ADD)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                    RequestPropertyName = "orgId",
                                    PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateOrganisationBanner(int orgId)
        {
            //Fetching data from organisation Business Logic Layer
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No body is bound here. Only the route orgId reaches UpdateOrganisationBanner, after
            // the ADD access and UserOrganisationAccess checks.
            return orgBLL.UpdateOrganisationBanner(orgId);
        }

        /// <summary>
        /// Gets the organization support details.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("ProductSupport")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public BaseResponse GetProductSupport()
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Takes no parameters. GetProductSupport receives only the CurrentUserDetails given to
            // the constructor.
            var response = orgBLL.GetProductSupport();
            return response;
        }

        /// <summary>
        /// Updates the allow Portal User Creation. 
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="allowPortalUserCreation">The allow portal user creation flag.</param>
        /// <returns>Returns the success message</returns>
        [HttpPut]
        [Authorise(AuthType.OWNER_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Organisations",
                     Create = (int)MimetoAccessLevelEnum.ADD)]
        [VersioningMiddleware(ModuleName = "Organisations")]
        [Route("Organisations/{orgId}/UpdateAllowPortalUserCreation")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                    RequestPropertyName = "orgId",
                                    PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateAllowPortalUserCreation(int orgId, [FromUri] bool? allowPortalUserCreation)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The flag comes from the query string and is null when left out. It is forwarded with
            // the route orgId, under declared OWNER_ORGS, ADD and VersioningMiddleware rules.
            var response = orgBLL.UpdateAllowPortalUserCreation(orgId, allowPortalUserCreation);
            return response;
        }

        /// <summary>
        /// Gets the Default Company for Org.
        /// </summary>
        /// <returns>Returns the Default Company</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/DefaultCompany")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetDefaultCompany(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route orgId is checked by UserOrganisationAccess and passed to
            // GetDefaultCompanyDetails.
            return orgBLL.GetDefaultCompanyDetails(orgId);
        }

        /// <summary>
        /// Gets the Allowed modules.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns>Returns the Allowed modules</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisation/{orgId}/ModulePermissions")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetModulesByRoleIds(int orgId, [FromUri] List<int> roleIds)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // roleIds is bound from repeated query keys, so ?roleIds=3&roleIds=7 gives [3, 7]. The
            // list is forwarded with the route orgId.
            var response = await orgBLL.GetModulesByRoleIds(orgId, roleIds);
            return response;
        }

        /// <summary>
        /// Gets the Mimeto roles for dropdown.
        /// </summary>
        /// <returns>Returns the Mimeto roles for dropdown</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisation/{orgId}/MimetoRolesDropDown")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMimetoRolesForDropDown(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Dropdown data for one organisation. orgId is checked by UserOrganisationAccess
            // before GetMimetoRolesForDropDown is called.
            var response = await orgBLL.GetMimetoRolesForDropDown(orgId);
            return response;
        }



        #region DASHBOARD EXPORT
        /// <summary>
        /// Shares GET Dashboard/Organisations with GetOrgsForDashboard. The required Export query
        /// value selects this action, and ADMIN_ONLY is declared.
        /// </summary>
        [HttpGet]
        [Route("Dashboard/Organisations")]
        [Authorise(AuthType.ADMIN_ONLY)]
        public BaseResponse ExportOrganisation([FromUri]bool Export, [FromUri]DashboardFilter filter)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only the DashboardFilter is forwarded to ExportOrganisations. The Export value
            // serves to route the request here.
            return orgBLL.ExportOrganisations(filter);
        }
        #endregion

        #region DASHBOARD PAGE FLAGS
        /// <summary>
        /// Gets the organisation page flags (visible=true/false)
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY)]
        [Route("Dashboard/Organisations/{orgId}/PageFlags")]
        public BaseResponse GetOrganisationPageFlags(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Admin-only read of the page flags. No UserOrganisationAccess check is declared, so
            // orgId is taken as given.
            return orgBLL.GetOrganisationPageFlags(orgId);
        }

        /// <summary>
        /// Shares its route with GetOrganisationPageFlags and differs by verb. The
        /// DashboardOrganisationPreferencesDBO body is forwarded with the route orgId.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY)]
        [Route("Dashboard/Organisations/{orgId}/PageFlags")]
        public BaseResponse UpdateOrganisationPageFlags(int orgId, [FromBody]DashboardOrganisationPreferencesDBO preferencesDBO)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdateOrganisationPageFlags(orgId, preferencesDBO);
        }
        #endregion


        #region DASHBOARD PTW PREFERENCES
        /// <summary>
        /// Admin-only read of the PTW preferences. It is built like the page flag pair.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.ADMIN_ONLY)]
        [Route("Dashboard/Organisations/{orgId}/PtwPreferences")]
        public BaseResponse GetOrganisationPtwPreferences(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.GetOrganisationPtwPreferences(orgId);
        }

        /// <summary>
        /// Uses the same DashboardOrganisationPreferencesDBO body type as the page flag update but
        /// calls UpdateOrganisationPtwPreferences.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY)]
        [Route("Dashboard/Organisations/{orgId}/PtwPreferences")]
        public BaseResponse UpdateOrganisationPtwPreferences(int orgId, [FromBody]DashboardOrganisationPreferencesDBO preferencesDBO)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return orgBLL.UpdateOrganisationPtwPreferences(orgId, preferencesDBO);
        }

        #endregion

        #region DASHBOARD WORKFLOWS/ENTITIES

        /// <summary>
        /// POST form of the available-transitions lookup. It takes the whole
        /// GetAvailableTransitionsRequestDto from the body.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/Transitions/Available")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public async Task<BaseResponse> GetEntityStateAvailableTransitionsAsync(int orgId, int moduleId, GetAvailableTransitionsRequestDto request)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetEntityStateAvailableTransitionsAsync(orgId, moduleId, request);
            return response;
        }

        /// <summary>
        /// GET form for clients that send only the current state. Both forms end in the same
        /// GetEntityStateAvailableTransitionsAsync call.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/Transitions/Available")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public async Task<BaseResponse> GetEntityStateAvailableTransitionsAsync(int orgId, int moduleId, string currentEntityState)
        {
            // The query value currentEntityState is wrapped in a new
            // GetAvailableTransitionsRequestDto. Every other field of that DTO keeps its default
            // value.
            var request = new GetAvailableTransitionsRequestDto
            {
                CurrentEntityState = currentEntityState
            };

            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetEntityStateAvailableTransitionsAsync(orgId, moduleId, request);
            return response;
        }

        /// <summary>
        /// Takes no organisation or module id and forwards straight to
        /// GetEntityStateStaticActorsAsync.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Workflows/Static-Actor")]
        public async Task<BaseResponse> GetEntityStateStaticActorsAsync()
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetEntityStateStaticActorsAsync();
            return response;
        }

        /// <summary>
        /// Though declared as POST, it returns data. The EntityWorkflowDimensionsDictionaryDto body
        /// is forwarded together with orgId and moduleId.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/Static-Actor/Notifications")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public async Task<BaseResponse> GetStaticActorNotificationTargetsAsync(int orgId, int moduleId, EntityWorkflowDimensionsDictionaryDto request)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetStaticActorNotificationTargetsAsync(orgId, moduleId, request);
            return response;
        }

        /// <summary>
        /// The GET form passes null dimensions to GetEntityWorkflowStartableStatesAsync.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/States/Startable")]
        public async Task<BaseResponse> GetEntityWorkflowStartableStatesAsync(int orgId, int moduleId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetEntityWorkflowStartableStatesAsync(orgId, moduleId, null);
            return response;
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/States/Startable")]
        public async Task<BaseResponse> GetEntityWorkflowStartableStatesAsync(int orgId, int moduleId, EntityWorkflowMultiDimensionsDictionaryDto request)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // request is dereferenced directly to read Dimensions, so a POST without a body binds
            // null and throws NullReferenceException before the business layer is reached.
            var response = await orgBLL.GetEntityWorkflowStartableStatesAsync(orgId, moduleId, request.Dimensions);
            return response;
        }


        #endregion DASHBOARD WORKFLOWS/ENTITIES
        /// <summary>
        /// No model is bound. The raw HttpContext.Current.Request is handed to UploadStaticImage,
        /// so the business layer gets the uploaded content from the request itself.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Setup/Check/Attachment")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Organisations,
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadStaticImage(int orgId)
        {
            //Fetching data from organisation Business Logic Layer
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // HttpContext.Current is read while the arguments are evaluated, on the request thread
            // where it is set, before the call is awaited.
            return await orgBLL.UploadStaticImage(orgId, HttpContext.Current.Request);
        }

        #region COMMENTS
        /// <summary>
        /// No UserOrganisationAccess check is declared, so orgId goes to
        /// GetOrganisationCommentsAsync as given.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Organisations",
                    Create = (int)MimetoAccessLevelEnum.ADD)]
        [Route("Organisations/{orgId}/Comments")]
        public async Task<BaseResponse> GetOrganisationCommentsAsync(int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetOrganisationCommentsAsync(orgId);
            return response;
        }

        #endregion COMMENTS
        #region ADMIN SETTINGS
        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY, true)]
        [Route("Organisations/{orgId}/UpdateLabels")]
        public BaseResponse UpdateOrganisationLabels(int orgId)
        {
            // Admin only. No body is bound, and only the route orgId reaches
            // UpdateOrganisationLabels.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = orgBLL.UpdateOrganisationLabels(orgId);
            return response;
        }
        #endregion ADMIN SETTINGS


        /// <summary>
        /// Takes the same raw-request approach as UploadStaticImage and adds moduleId. No
        /// organisation access attribute is declared.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/FileUpload")]
        public async Task<BaseResponse> UploadFiles(int orgId, int moduleId)
        {
            //Fetching data from organisation Business Logic Layer
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.UploadFiles(orgId, moduleId, HttpContext.Current.Request);
            return response;
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/FlagDescription")]
        public async Task<BaseResponse> GetModuleFlagDescription(int orgId)
        {
            // orgId from the route is forwarded unchanged to GetModuleFlagDescription.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetModuleFlagDescription(orgId);
            return response;
        }
        #region ADMIN ONLY
        /// <summary>
        /// Admin counterpart of UpdateDashboard and a second caller of UpdateDashboardDetails.
        /// AdminAuthorise with RequireUpdate on Organisations is declared alongside ADMIN_ONLY.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY)]
        [AdminAuthorise(ModuleName = "Organisations",
                                          RequireUpdate = true)]
        [Route("Admin/UpdateOrganisation/{orgId}")]
        public async Task<BaseResponse> AdminUpdateOrganisation(OrganisationDBO orgDetails, int orgId)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.UpdateDashboardDetails(orgDetails, orgId);
            return response;
        }
        #endregion

        #region SIDE MENU
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Dashboard/Organisations/{orgId}/SideMenu")]
        public async Task<BaseResponse> GetSideMenuPreferences(int orgId)
        {
            // Any validated token may read an organisation's side menu. Updating it on the same
            // route requires ADMIN_ONLY.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.GetSideMenuPreferences(orgId);
            return response;
        }

        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY, true)]
        [Route("Dashboard/Organisations/{orgId}/SideMenu")]
        public async Task<BaseResponse> UpdateSideMenuModulesByOrganisation(int orgId, [FromBody] UpdateOrganisationPreferencesDTO request)
        {
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The UpdateOrganisationPreferencesDTO body is forwarded with the route orgId to
            // UpdateSideMenuPreferences.
            var response = await orgBLL.UpdateSideMenuPreferences(orgId, request);
            return response;
        }
        #endregion SIDE MENU


        #region ON AUTHENTICATION
        [HttpPost]
        [Route("Organisations/ValidateSubDomain")]
        public async Task<BaseResponse> ValidateSubDomain([FromBody] ValidateSubDomainRequestDto request)
        {
            // No Authorise attribute is declared. CurrentUserDetails is still passed to the
            // constructor, and the ValidateSubDomainRequestDto body goes to
            // ValidateSubDomainAsync.
            var orgBLL = new OrganisationBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await orgBLL.ValidateSubDomainAsync(request);
            return response;
        }

        #endregion ON AUTHENTICATION

    }
}
