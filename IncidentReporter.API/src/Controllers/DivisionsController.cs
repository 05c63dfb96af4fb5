/*
 * Exposes Web API endpoints for divisions, their field staff, sites and division edit history, and
 * each action hands its request straight to a business-layer object. Every action builds a new
 * DivisionsBLL, or a UsersBLL for field staff writes, from the connection string that AppConfig
 * returns for "CONNECTION_STRING" and the CurrentUserDetails inherited from BaseController. It
 * then returns that object's BaseResponse unchanged. No state is kept between calls, so actions
 * need no particular order. The attributes on each action name the authorisation type, the Setup
 * module permission, and where the organisation id sits in the request (route, query or body).
 */
using System;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no fields, so every request depends only on CurrentUserDetails and a business-layer
    /// object built inside the action.
    /// </summary>
    public class DivisionsController : BaseController
    {
        /// <summary>
        /// Left empty because all setup happens inside each action, which creates its own
        /// business-layer object per call.
        /// </summary>
        public DivisionsController()
        { 
        }

        /// <summary>
        /// Export Division List
        /// </summary>
        /// <param name="divisionsFilter">Export parameter details</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, isMasterUserRequired: true)]
        [MimetoAuthorise(ModuleName = "Setup", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        [Route("Divisions")]
        public BaseResponse ExportDivisions(Boolean Export,[FromBody] DivisionsFilter divisionsFilter)
        {
            // The organisation access attribute reads OrgId from the request body, which is the
            // same DivisionsFilter handed to the export. The check and the export therefore see
            // one org value.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns synchronously, unlike most actions here, with whatever response object
            // ExportDivisions builds.
            return divisionsBLL.ExportDivisions(divisionsFilter);
        }

        /// <summary>
        /// Get Divisions of the given OrgId. For GET method to be more RESTful the OrgId becomes a filter parameter in the URL.
        /// The actual user should belong to the given org.
        /// </summary>
        /// <returns>List of Divisions</returns>
        [HttpGet]
        [Authorise(AuthType.ORG_CONNECTED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Divisions")]
        public async Task<BaseResponse> Get(int orgId, [FromUri] DivisionsFilter divisionsFilter)
        {
            // orgId comes from the route and the remaining filter fields come from the query
            // string. The access attribute checks the route value, not any OrgId inside the
            // filter.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Uses the same Get(orgId, filter) overload as the dashboard route further down, so
            // both URLs return data shaped the same way.
            return await divisionsBLL.Get(orgId, divisionsFilter);
        }

        /// <summary>
        /// Get Divisions List of the given OrgId. For GET method to be more RESTful the OrgId becomes a filter parameter in the URL.
        /// The actual user should belong to the given org.
        /// </summary>
        /// <returns>List of Divisions</returns>
        [HttpGet]
        [Authorise(AuthType.ORG_CONNECTED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/DivisionsList")]
        public async Task<BaseResponse> GetDivisionsList(int orgId, [FromUri] DivisionsFilter divisionsFilter)
        {
            // The route and checks match Get above, but this action calls a different
            // business-layer method.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // GetDivisionsNameAndId receives the route orgId and the query filter, the same inputs
            // the full Get receives.
            return await divisionsBLL.GetDivisionsNameAndId(orgId, divisionsFilter);
        }

        /// <summary>
        /// Get Divisions of the given OrgId. For GET method to be more RESTful the OrgId becomes a parameter in the URL.
        /// This API is used in the APP Dash Board.
        /// The actual user should belond to the given org.
        /// </summary>
        /// <param name="orgId">The division org id</param>
        /// <returns>List of Divisions</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Setup", Read = 2)]
        [Route("Dashboard/Organisations/{orgId}/Divisions")]
        public async Task<BaseResponse> GetAllDashboardDivisions(int orgId, [FromUri] DivisionsFilter divisionsFilter)
        {
            // This route has no UserOrganisationAccess attribute. It is gated only by token
            // validation and a Setup read permission of 2, while still calling the same org-scoped
            // Get.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns the result of the same Get overload as Organisations/{orgId}/Divisions,
            // awaited.
            return await divisionsBLL.Get(orgId, divisionsFilter);
        }

        /// <summary>
        /// Create a new Division
        /// </summary>
        /// <returns>Response object containing the added DivisionId</returns>
        [HttpPost]
        [Authorise(AuthType.OWNER_ORGS, isMasterUserRequired: true)]
        [MimetoAuthorise(ModuleName = "Setup", Create = 2)]
        [VersioningMiddleware(ModuleName = "Setup", Type = VersionType.V2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Divisions")]
        public async Task<BaseResponse> Post(DivisionDBO division)
        {
            // Only the DivisionDBO from the body reaches Insert. The route orgId is used by the
            // access attribute and is not passed as an argument, so the org stored with the
            // division is whatever the body and the business layer decide.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Per the summary, the awaited response carries the new DivisionId as built by Insert.
            return await divisionsBLL.Insert(division);
        }

        /// <summary>
        /// Update Divisions
        /// </summary>
        /// <returns>Response object containing the success status</returns>
        [HttpPut]
        [Authorise(AuthType.OWNER_ORGS, isMasterUserRequired: true)]
        [MimetoAuthorise(ModuleName = "Setup", Create = 2)]
        [VersioningMiddleware(ModuleName = "Setup", Type = VersionType.V2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Divisions/{Id}")]
        public async Task<BaseResponse> Update(DivisionDBO division)
        {
            // As with Post, the route orgId and Id are declared on the route but are not action
            // parameters. Update receives only the body object, so it must find the division to
            // change from that object.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Awaits the business-layer update and returns its status response as is.
            return await divisionsBLL.Update(division);
        }

        /// <summary>
        /// Get all Divisions
        /// </summary>
        /// <returns>Response object containing the list of all divisions</returns>
        [HttpGet]
        [Authorise(AuthType.OWNER_ORGS, isMasterUserRequired: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Divisions")]
        public async Task<BaseResponse> Get([FromUri] DivisionsFilter divisionsFilter)
        {
            // Has the same Divisions route as ExportDivisions but answers GET. OrgId is checked
            // from the query string because no org appears in the path.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Calls the single-argument Get overload, so any org scoping must come from the
            // filter's own properties.
            return await divisionsBLL.Get(divisionsFilter);
        }

        /// <summary>
        /// Get Division detail
        /// </summary>
        /// <param name="divisionsFilter">Parameter to filter the divisions</param>
        /// <returns>Division Details</returns>
        [HttpGet]
        [Authorise(AuthType.ORG_CONNECTED)]
        [MimetoAuthorise(ModuleName = "Setup", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Divisions/{Id}")]
        public async Task<BaseResponse> GetDivisionData([FromUri] DivisionsFilter divisionsFilter)
        {
            // [FromUri] binds the route values orgId and Id, together with any query values, into
            // the DivisionsFilter. This lets one filter object identify the division whose details
            // are returned.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // GetDivisionData receives only the filter, so a missing or wrong Id in the route
            // reaches the business layer inside it.
            return await divisionsBLL.GetDivisionData(divisionsFilter);
        }

        /// <summary>
        /// Delete Division
        /// </summary>
        /// <returns>Success response</returns>
        [HttpDelete]
        [Authorise(AuthType.ORG_OWNER, isMasterUserRequired: true)]
        [MimetoAuthorise(ModuleName = "Setup", Update = 2)]
        [VersioningMiddleware(ModuleName = "Setup")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Divisions/{divisionId}")]
        public BaseResponse Delete(int divisionId)
        {
            // Only divisionId is passed. The route orgId serves the access check and is not handed
            // to DeleteDivision.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Runs synchronously and returns the business layer's response directly. The
            // permission requested is Update = 2 rather than a delete flag.
            return divisionsBLL.DeleteDivision(divisionId);
        }

        /// <summary>
        /// Gets all field staff for the given page and page size.
        /// </summary>
        /// <returns>List of FieldStaff belonging to a page of required size.</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, isMasterUserRequired: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("FieldStaff")]
        public BaseResponse GetAllFieldStaff([FromUri] FieldStaffFilter fieldStaffFilter)
        {
            // The FieldStaffFilter is bound from the query string, including the OrgId the access
            // attribute checks and, per the summary, the page and page size.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Field staff reads go through DivisionsBLL, while the field staff update and delete
            // below go through UsersBLL.
            return divisionsBLL.GetAllFieldStaff(fieldStaffFilter);
        }

        /// <summary>
        /// Export FieldStaff List
        /// </summary>
        /// <param name="request">Export parameter details</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, isMasterUserRequired: true)]
        [Route("FieldStaff")]
        public BaseResponse ExportFieldStaff([FromBody] ExportFieldStaffRequest request)
        {
            // This action declares only Authorise with owned orgs and a master user. No
            // organisation access or Setup permission attribute is attached.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The ExportFieldStaffRequest body is passed through unchanged, and the export
            // response is returned as built.
            return divisionsBLL.ExportFieldStaff(request);
        }

        /// <summary>
        /// Manual update of field staff details such as pin and signature.
        /// </summary>
        /// <param name="fieldStaffDetails">Parameters to be updated in the field staff table.</param>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, isMasterUserRequired: true)]
        [MimetoAuthorise(ModuleName = "Setup", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/FieldStaff/{userId}")]
        public BaseResponse UpdateUserSpecificFieldStaffData(int orgId, int userId, OrganisationFieldStaffDBO fieldStaffDetails)
        {
            // orgId and userId come from the route, and the pin, signature and other details come
            // from the body. All three are passed explicitly to UsersBLL.
            UsersBLL usersBLL = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // UsersBLL decides which fields of OrganisationFieldStaffDBO are written for that user
            // in that org.
            return usersBLL.UpdateUserSpecificFieldStaffData(orgId, userId, fieldStaffDetails);
        }

        /// <summary>
        /// Delete Field staff from the given org.
        /// </summary>
        /// <param name="userId">The id of the user to be deleted.</param>
        [HttpDelete]
        [Authorise(AuthType.ORG_OWNER, isMasterUserRequired: true)]
        [MimetoAuthorise(ModuleName = "Setup", Update = 2)]
        [Route("Organisations/{orgId}/FieldStaff/{userId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse DeleteOrgFieldStaff(int orgId, int userId)
        {
            // Removes the user's field staff entry for the given org through UsersBLL, keyed by
            // both route values.
            UsersBLL usersBLL = new UsersBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns the delete response from the business layer as is.
            return usersBLL.DeleteOrgFieldStaff(orgId, userId);
        }


        /// <summary>
        /// Upload Division Document
        /// </summary>
        /// <returns>Document URL and Name of the uploaded document</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Setup", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{OrgId}/Divisions/{Id}/AssociatedDocument")]
        public BaseResponse UploadAssociatedDocument(int id)
        {
            // The action declares only the route Id and no file parameter. Whatever document is
            // saved, UploadAssociatedDocument obtains it itself.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Per the summary, the returned response holds the uploaded document's URL and name.
            return divisionsBLL.UploadAssociatedDocument(id);
        }

        /// <summary>
        /// update options json for all existing question in division check list
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.ADMIN_ONLY, false)]
        [Route("UpdateOptionsJsonForExistingCheckListWithMCQs")]
        public BaseResponse UpdateOptionsJsonForExistingCheckListWithMCQs()
        {
            // Takes no input and is limited to AuthType.ADMIN_ONLY, with false passed as the
            // second Authorise argument. It rewrites option JSON across existing checklist
            // questions in one call.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The whole batch runs synchronously within this request, and its single response is
            // returned.
            return divisionsBLL.UpdateOptionsJsonForExistingCheckListWithMCQs();
        }

        /// <summary>
        /// Gets all sites for the given orgId based on userId and page and page size.
        /// </summary>
        /// <returns>List of Sites</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Sites")]
        public BaseResponse GetSites([FromUri] SitesFilter sitesFilter)
        {
            // SitesFilter is bound from the query string, including the OrgId checked by the
            // access attribute and any user or paging values.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Sites are served by DivisionsBLL, and its response is returned directly.
            return divisionsBLL.GetSites(sitesFilter);
        }

        /// <summary>
        /// Get List of Divisions in the given OrgId.
        /// The actual user should belond to the given org.
        /// </summary>
        /// <param name="orgId">The division org id</param>
        /// <returns>List of Divisions</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Divisions/List")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetDivisions(int orgId, [FromBody] DivisionsFilter divisionsFilter)
        {
            // Uses POST so the DivisionsFilter can travel in the body, while orgId stays in the
            // route for the access check.
            var divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // GetList takes the route orgId separately from the body filter, so any OrgId inside
            // the filter is not the value that was checked.
            return await divisionsBLL.GetList(orgId, divisionsFilter);
        }

        /// <summary>
        /// Get dropdown list of Divisions in the given OrgId.
        /// The actual user should belond to the given org.
        /// </summary>
        /// <param name="orgId">The Orgnisation Id</param>
        /// <returns>Dropdown list of Divisions</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Divisions/DropDown")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetCategoriesDropdownByOrgId(int orgId, [FromUri] DivisionDropdownFilter divisionsFilter)
        {
            // Binds a DivisionDropdownFilter rather than DivisionsFilter from the query string, so
            // dropdown requests accept a different set of fields.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The business-layer method is named for categories but is called here to build the
            // division dropdown for orgId.
            return divisionsBLL.GetCategoriesDropdownByOrgId(orgId, divisionsFilter);
        }


        /// <summary>
        /// Get the history of edits performed on a division
        /// </summary>
        /// <param name="divisionId">Division identifier</param>
        /// <returns>List of edits</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Divisions/{divisionId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetDivisionsHistory(int orgId, int divisionId)
        {
            // History is read per org and division, both taken from the route.
            DivisionsBLL divisionsBLL = new DivisionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // DivisionEntityType.Division selects division-level history from GetDivisionHistory,
            // which can evidently serve other entity types too.
            return await divisionsBLL.GetDivisionHistory(orgId, divisionId, DivisionEntityType.Division);
        }
    }
}
