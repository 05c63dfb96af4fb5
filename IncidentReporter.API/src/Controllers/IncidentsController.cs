/*
 * Exposes the HTTP endpoints for tickets (incidents), their locations and sites, exports, reports
 * and counts. Most actions take their route, query or body values, pass them straight to a new
 * IncidentsBLL, and return that call's BaseResponse unchanged. Each such IncidentsBLL is built
 * from the configured "CONNECTION_STRING" connection and the CurrentUserDetails inherited from
 * BaseController, so no business-layer object is carried from one request to the next. Access
 * rules are declared on each action through the Authorise, MimetoAuthorise,
 * UserOrganisationAccess, VersioningMiddleware and InternalAuthorise attributes, and the method
 * bodies do no permission checks of their own. Several route templates are shared and told apart
 * only by HTTP verb. One action has logic of its own: it reads a multipart form, pulls two named
 * fields out of it, and raises a ticket from them.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Security.Policy;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AngleSharp.Common;
using AngleSharp.Css;
using DocumentService;
using NLog;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no per-request state beyond what BaseController supplies. CurrentUserDetails is read
    /// afresh in every action and handed to the IncidentsBLL constructor together with the
    /// connection string.
    /// </summary>
    public class IncidentsController : BaseController
    {
        /// <summary>
        /// NLog logger named after this class. It is an instance field, so each controller instance
        /// that Web API creates gets it through LogManager.
        /// </summary>
        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Get incidents details by Search filter
        /// </summary>
        /// <param name="objIncidentFilter">Object of incident Filter type</param>
        /// <returns>Return list of matched incidents</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.VersioningMiddleware(ModuleName = "Tickets")]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        [Route("Incidents")]
        [HttpPost]
        public async Task<BaseResponse> GetAllIncidents(IncidentsFilter objIncidentFilter)
        {
            // Because IncidentsFilter is a complex type on a POST, it is bound from the request
            // body. The UserOrganisationAccess arguments point at its OrgId property in the body.
            // The filter goes unmodified to IncidentsBLL.Get. GetAllAppIncidents is the GET on the
            // same "Incidents" route and makes the identical call with the filter taken from the
            // query string instead.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.Get(objIncidentFilter);
        }

        /// <summary>
        /// Get incidents details by Search filter for Dashboard
        /// </summary>
        /// <param name="objIncidentFilter">Object of incident Filter type</param>
        /// <returns>Return list of matched incidents</returns>
        [HttpGet]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Dashboard/Incidents")]
        public BaseResponse GetAllIncidentsForDashboard([FromUri] IncidentsFilter objIncidentFilter)
        {
            // [FromUri] fills the same IncidentsFilter type from the query string, so OrgId has to
            // arrive as a query parameter, which is where the organisation-access attribute is
            // told to look. The call is synchronous: GetAllIncidentsForDashboard returns a
            // BaseResponse directly and the action blocks until it finishes.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objIncidentsBLL.GetAllIncidentsForDashboard(objIncidentFilter);
        }


        /// <summary>
        /// Download all incidents in excel
        /// </summary>
        /// <param name="objIncidentFilter">Object of incident Filter type</param>
        /// <returns>Return list of  incidents in excel</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("ExportIncidents")]
        [HttpPost]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public async Task<BaseResponse> ExportIncidents([FromBody] ExportIncidentsRequest request)
        {
            // ExportIncidentsRequest is read from the body and forwarded whole; its OrgId property
            // is what the organisation-access attribute is directed to. The response is whatever
            // ExportIncidents builds, and this action adds no file handling or content type of its
            // own.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.ExportIncidents(request);
        }

        /// <summary>
        /// Download all incidents in PDF
        /// </summary>
        /// <param name="id">Id of incident to be exported</param>
        /// <returns>Return list of  incidents by PDF</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Incident/{id}")]
        [HttpGet]
        public async Task<BaseResponse> ExportIncidentsPDF(Boolean Export, int id)
        {
            // The {id} route value selects the single incident that ExportIncidentsPDF works on,
            // and the awaited result is returned as is.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.ExportIncidentsPDF(id);
        }

        /// <summary>
        /// Get incidents details by users
        /// </summary>
        /// <param name="id">User ID</param>
        /// <returns>Return list of incidents created by the given user</returns>
        [Route("Users/{id}/Incidents")]
        [Handlers.Authorise(AuthType.RESOURCE_OWNER, useForeignKey: false)]
        [HttpGet]
        public BaseResponse GetIncidentsByUser(int id)
        {
            // The {id} route value here is a user id, not an incident id, and GetIncidentsByUser
            // receives it as such. The RESOURCE_OWNER Authorise attribute is the only attribute on
            // this action.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objIncidentsBLL.GetIncidentsByUser(id);
        }

        /// <summary>
        /// Creates a new incident for the given Organisation
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="incident">Incident Object</param>
        /// <returns>Returns the newly created Incident</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Create = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents")]
        [HttpPost]
        public async Task<BaseResponse> CreateIncident(IncidentDBO incident)
        {
            // The incident is bound from the request body as IncidentDBO. CreateTicket, on the
            // Organisations/{orgId}/Tickets route, forwards to this same CreateIncident method, so
            // both routes share one creation path. They differ only in their attributes; this one
            // also carries MimetoAuthorise with Create = 2.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.CreateIncident(incident);
        }

        /// <summary>
        /// Creates a new incident for the given Organisation By Teams Api
        /// </summary>
        /// <param name="incident">Incident Object</param>
        /// <returns>Returns the newly created Incident</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("CreateIncident/TeamsAPI")]
        [HttpPost]
        public async Task<BaseResponse> CreateIncidentByTeams(IncidentTeamsDBO incident)
        {
            // The Teams route binds a different model, IncidentTeamsDBO, and goes through
            // CreateIncidentTeams rather than CreateIncident. Changes made to the main creation
            // path therefore do not reach it, and it has its own Authorise-only attribute set.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.CreateIncidentTeams(incident);
        }

        /// <summary>
        /// Creates a new Ticket for the given Organisation
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="incident">Ticket Object</param>
        /// <returns>Returns the newly created Ticket</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Tickets")]
        [HttpPost]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateTicket(IncidentDBO incident)
        {
            // Same business call as CreateIncident above, through the same IncidentDBO body
            // binding. Only the route template and the attributes differ, so any change to
            // creation behaviour affects both endpoints.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.CreateIncident(incident); ;
        }

        /// <summary>
        /// Binds only the incident id from the route; the uploaded content is not a method
        /// parameter. UploadMedia is called synchronously with that id alone, and no
        /// organisation-access attribute is applied to this route.
        /// </summary>
        [Route("Incidents/{id}/UploadMedia")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, useForeignKey: false)]
        [HttpPost]
        public BaseResponse UploadMedia(int id)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objIncidentsBLL.UploadMedia(id);
        }

        /// <summary>
        /// Update incident details
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="incidentId">Incident ID</param>
        /// <returns>Return Success/failure message</returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Create = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/{incidentId}")]
        [HttpPut]
        public async Task<BaseResponse> UpdateIncident(int orgId, int incidentId)
        {
            // Both route values are forwarded and no request body parameter is declared, so this
            // action passes no update payload to UpdateIncident. The same template also serves GET
            // (GetIncident) and DELETE (DeleteIncident), so the HTTP verb alone selects this
            // method.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.UpdateIncident(orgId, incidentId);
        }

        /// <summary>
        /// Gets incidents by incident ID
        /// </summary>
        /// <param name="id">incident Id</param>
        /// <returns>Returns incident details</returns>
        [Route("Incidents/{id}")]
        [Handlers.Authorise(AuthType.CONNECTED_ORGS, useForeignKey: true)]
        [Obsolete("This endpoint is obsolete. Use Organisations/{orgId}/Incidents/{id} instead.")]
        [HttpGet]
        public BaseResponse GetIncidentById(int id)
        {
            // Always answers HTTP 410 Gone by throwing HttpResponseException, which Web API turns
            // into that status code. The body never builds an IncidentsBLL. The [Obsolete] marker
            // only produces compiler warnings for code that calls this method directly; it does
            // not affect HTTP clients.
            throw new HttpResponseException(HttpStatusCode.Gone);
        }

        /// <summary>
        /// Delete incident created by logged in user
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="incidentId">Incident ID</param>
        /// <returns>Return success/failed message</returns>
        [Route("Organisations/{orgId}/Incidents/{incidentId}")]
        [Handlers.Authorise(AuthType.ORG_OWNER, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Update = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpDelete]
        public BaseResponse DeleteIncident(int incidentId)
        {
            // DELETE selects this method on the template it shares with UpdateIncident and
            // GetIncident. Only incidentId is handed to DeleteIncident, while the {orgId} segment
            // is the value the organisation-access attribute is pointed at.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objIncidentsBLL.DeleteIncident(incidentId);
        }

        /// <summary>
        /// api to export site list to .csv
        /// </summary>
        /// <param name="orgId">organization id</param>
        /// <param name="exportFilter">filter</param>
        /// <returns>S3 object key for the uploaded csv</returns>
        [Route("Organisations/{orgId}/Sites/Export")]
        [Handlers.Authorise(AuthType.ORG_CONNECTED, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Create = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost]
        public async Task<BaseResponse> ExportActiveSitesToCSV(int orgId, [FromBody] ExportSitesFilter exportFilter)
        {
            // Although it exports sites, it sits in this controller. It is checked against the
            // "Sites" module in MimetoAuthorise but the Tickets module in UserOrganisationAccess.
            // The route orgId and the body-bound ExportSitesFilter are both forwarded to
            // ExportActiveSitesToCSV.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.ExportActiveSitesToCSV(orgId, exportFilter);
        }

        /// <summary>
        /// Get Incident details of given id.
        /// </summary>
        /// <param name="orgId">org id</param>
        /// <param name="incidentId">the incident id</param>
        /// <returns></returns>
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/{incidentId}")]
        [HttpGet]
        public async Task<BaseResponse> GetIncident(int orgId, int incidentId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // GET on the shared Organisations/{orgId}/Incidents/{incidentId} template. Both ids
            // are passed to GetIncidentById, so the business layer receives the organisation as
            // well as the incident.
            return await objIncidentsBLL.GetIncidentById(orgId, incidentId);
        }

        /// <summary>
        /// Update incident status to resolved
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="incidentId">Incident ID</param>
        /// <param name="incident">Status 0: Open, Status 1: Resolved</param>
        /// <returns>Return Success/failure message</returns>
        [Route("Organisations/{orgId}/Incidents/{incidentId}/Resolve")]
        [Handlers.Authorise(AuthType.INCIDENT_OWNER, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Create = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPut]
        public BaseResponse ResolveStatus(IncidentDBO incident)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Synchronous action that forwards only the IncidentDBO bound from the body. The
            // route's orgId is the value the organisation-access attribute reads, and the status
            // inside the bound object is what ResolveStatus receives.
            return objIncidentsBLL.ResolveStatus(incident);
        }

        /// <summary>
        ///  Gets the Assigned Incidents By Filter
        /// </summary>
        /// <param name="objIncidentFilter">Incidents Filter</param>
        /// <returns>Returns incident details</returns>
        [Handlers.Authorise(AuthType.RESOURCE_OWNER, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Users/{id}/GetAssignedIncidents")]
        [HttpGet]
        public BaseResponse GetAssignedIncidents([FromUri] IncidentsFilter objIncidentFilter)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // [FromUri] binds IncidentsFilter from both route data and the query string. The {id}
            // segment and the OrgId query parameter can therefore populate it wherever property
            // names match. The filter is the only argument GetAssignedIncidents gets.
            return objIncidentsBLL.GetAssignedIncidents(objIncidentFilter);
        }

        /// <summary>
        /// Gets the list of field staffs
        /// </summary>
        /// <param name="id">incident id</param>
        /// <returns>Returns list of field staffs</returns>
        [Handlers.Authorise(AuthType.ORG_OWNER, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/{id}/FieldStaff")]
        [HttpGet]
        public BaseResponse GetFieldStaffs(int id)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only the {id} route value, the incident, is passed, and GetFieldStaffs runs
            // synchronously. The orgId segment is named in the organisation-access attribute
            // rather than forwarded.
            return objIncidentsBLL.GetFieldStaffs(id);
        }

        /// <summary>
        /// Update incident AssignedTo
        /// </summary>
        /// <param name="User">FieldStaff id</param>
        /// <returns>Return SUCCESS with affected record id</returns>
        [Handlers.Authorise(AuthType.DIVISION_FIELDSTAFF, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Create = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/{id}/AssignedTo")]
        [HttpPut]
        public BaseResponse UpdateIncidentAssignedTo(FieldStaffDBO User)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The body binds to FieldStaffDBO and only its UserId is passed on, so other
            // properties in the posted object have no effect in this action. This is the one
            // Tickets write here authorised with AuthType.DIVISION_FIELDSTAFF.
            return objIncidentsBLL.UpdateIncidentAssignedTo(User.UserId);
        }

        /// <summary>
        /// Gets the Incident History Information for a particular Incident
        /// </summary>
        /// <param name="IncidentId">Incident Id</param>
        /// <returns>Returns incident details</returns>
        [Handlers.Authorise(AuthType.ORG_CONNECTED, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/{id}/IncidentHistory")]
        [HttpGet]
        public BaseResponse GetIncidentHistory([FromUri] IncidentHistoryFilter objIncidentHistroyFilter)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // [FromUri] builds IncidentHistoryFilter from route and query values, so {orgId} and
            // {id} can land in it by name. It is the only argument GetIncidentHistory receives.
            return objIncidentsBLL.GetIncidentHistory(objIncidentHistroyFilter);
        }

        /// <summary>
        /// Gets the Incident MetaData Information for a particular Incident
        /// </summary>
        /// <param name="orgUID">uinqure identifier of Org</param>
        /// <param name="incidentUID">uinqure identifier of Incident</param>
        /// <returns>Returns incident details</returns>
        [Route("GetIncidentMetadata")]
        [HttpGet]
        public BaseResponse GetIncidentMetadata(string orgUID, string incidentUID)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Takes the organisation and incident as string UIDs from the query string instead of
            // numeric ids, and forwards both unchanged. CurrentUserDetails is still supplied to
            // the IncidentsBLL constructor as in every other action.
            return objIncidentsBLL.GetIncidentMetadata(orgUID, incidentUID);
        }


        /// <summary>
        /// Remove SimilarIncident for a particular incident
        /// </summary>
        /// <param name="incidentId">incident Id</param>
        /// <param name="SimilarIncidentId">Similarincident Id</param>
        /// <param name="orgId">org Id</param>
        /// <returns>Return SUCCESS with affected record id</returns>
        [Handlers.Authorise(AuthType.ORG_OWNER, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Create = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/{incidentId}/RemoveSimilarIncident/{SimilarIncidentId}")]
        [HttpPut]
        public BaseResponse RemoveSimilarIncidents(int SimilarIncidentId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only the SimilarIncidentId route segment is forwarded. RemoveSimilarIncidents
            // identifies the link to remove from that one value, with the incident and
            // organisation ids left to the attributes.
            return objIncidentsBLL.RemoveSimilarIncidents(SimilarIncidentId);
        }

        /// <summary>
        /// Get Open incidents details by Search filter
        /// </summary>
        /// <param name="orgId">org id</param>
        /// <param name="UserId">User Id</param>
        /// <returns>Returns list of matched incidents</returns>
        [Handlers.Authorise(AuthType.ORG_CONNECTED, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/OpenIncidents")]
        [HttpGet]
        public BaseResponse GetOpenIncidents(int orgId, int UserId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId comes from the route and UserId, a plain int, from the query string. Both go
            // to GetOpenIncidents synchronously.
            return objIncidentsBLL.GetOpenIncidents(orgId, UserId);
        }

        /// <summary>
        /// Gets the Incidents  details
        /// </summary>
        /// <param name="SearchTerm">SearchTerm</param>
        /// <returns>Returns incident details</returns>
        [Handlers.Authorise(AuthType.ORG_OWNER, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/GetIncidentsInfo")]
        [HttpGet]
        public BaseResponse GetIncidentsInfo(string SearchTerm)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // SearchTerm is read from the query string and is the only value passed. The route's
            // orgId is what the organisation-access attribute reads.
            return objIncidentsBLL.GetIncidentsInfo(SearchTerm);
        }

        /// <summary>
        /// Get list of open incidents after escalation for a particular organization
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>Return list of open incidents after escalation</returns>
        [Handlers.Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/EscalatedIncidents")]
        [HttpGet]
        public BaseResponse GetOpenIncidentsAfterEscalation(int orgId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Forwards the route orgId to GetIncidentsAfterEscalation. Authorisation is declared
            // through OWNED_ORGS and the organisation-access attribute only.
            return objIncidentsBLL.GetIncidentsAfterEscalation(orgId);
        }

        /// <summary>
        /// Creates a new locations 
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <returns>Returns success</returns>
        [Route("Organisations/{orgId}/IncidentLocations")]
        [Handlers.Authorise(AuthType.ORG_CONNECTED, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Create = 2)]
        [Handlers.VersioningMiddleware(ModuleName = "Tickets")]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost]
        public async Task<BaseResponse> CreateIncidentLocations(int orgId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Shares the Organisations/{orgId}/IncidentLocations template with the GET handled by
            // GetLocations, chosen here by POST. No body parameter is declared, so CreateLocations
            // is given the organisation id alone. The VersioningMiddleware attribute with module
            // "Tickets" applies here, as it does on GetAllIncidents and DeleteSite.
            return await objIncidentsBLL.CreateLocations(orgId);
        }

        /// <summary>
        /// Updates the incident location
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="locationId">Location ID</param>
        /// <returns>Returns success/ failed</returns>
        [Route("Organisations/{orgId}/IncidentLocations/{locationId}")]
        [Handlers.Authorise(AuthType.ORG_CONNECTED, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Create = 2)]
        [Handlers.VersioningMiddleware(ModuleName = "Tickets")]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPut]
        public async Task<BaseResponse> UpdateIncidentLocations(int orgId, int locationId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same attribute set as CreateIncidentLocations, on the location-id route with PUT.
            // orgId and locationId are passed, and no body parameter is bound.
            return await objIncidentsBLL.UpdateLocations(orgId, locationId);
        }


        /// <summary>
        /// Creates a new site associated media for the given site
        /// </summary>
        [Route("IncidentLocation/{id}/UploadIncidentLocationAssociatedMedia")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, useForeignKey: false)]
        [HttpPost]
        public BaseResponse UploadSitesAssociatedMedia(int id)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Mirrors UploadMedia for locations: only the route id is bound, and the call is
            // synchronous. The route starts with "IncidentLocation" and has no organisation
            // segment, so no orgId is available to an attribute here.
            return objIncidentsBLL.UploadSitesAssociatedMedia(id);
        }

        /// <summary>
        /// Gets locations by Filters
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="sitesFilterParams">site filter</param>
        /// <param name="userId">User id</param>
        /// <returns>Returns success/ failed</returns>
        [Route("Organisations/{orgId}/IncidentLocations")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, useForeignKey: false)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public BaseResponse GetLocations(int orgId, [FromUri] SitesFilterParam sitesFilterParams, [FromUri] int? userId = null)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // userId is optional. When the query string omits it, null is what reaches
            // GetLocations. A second method also named GetLocations serves the .../Dropdown route;
            // the routes differ, so Web API does not have to choose between the two by overload.
            return objIncidentsBLL.GetLocations(orgId, sitesFilterParams, userId);
        }

        /// <summary>
        /// Get the List of Active Locations
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="locationId"></param>
        /// <returns></returns>
        [Route("Organisations/{orgId}/IncidentLocations/{Id}")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public BaseResponse GetLocationById(int orgId, int id)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route placeholder is {Id} while the parameter is id. Web API route values are
            // looked up case-insensitively, so the segment still binds, and GetLocationById
            // receives both ids.
            return objIncidentsBLL.GetLocationById(orgId, id);
        }
        /// <summary>
        /// Gets site PDF
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="siteId">siteId</param>
        /// <returns>Returns Success/failed</returns>
        [Route("Organisations/{orgId}/IncidentLocations/{siteId}/QrcodeFile")]
        [Handlers.Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public async Task<BaseResponse> GetSiteQrPDF(int orgId, int siteId, string type = null)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // type is optional and defaults to null when the query string leaves it out. It is
            // forwarded unchanged to GetQrCodePDF together with the organisation and site ids.
            return await objIncidentsBLL.GetQrCodePDF(orgId, siteId, type);
        }


        /// <summary>
        /// Deletes the given site
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="id">siteId</param>
        /// <returns>Returns number of affected rows</returns>
        [Route("Organisations/{orgId}/IncidentLocations/{Id}")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Update = 2)]
        [Handlers.VersioningMiddleware(ModuleName = "Tickets")]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpDelete]
        public BaseResponse DeleteSite(int orgId, int Id)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // DELETE on the {Id} location template whose GET is GetLocationById. DeleteSite
            // receives the organisation and site id, gated by the "Sites" Update permission and
            // versioned under "Tickets".
            return objIncidentsBLL.DeleteSite(orgId, Id);
        }

        /// <summary>
        /// Get active sites for a particular Org
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <returns>Returns total active sites </returns>
        [Route("Organisations/{orgId}/Sites")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public BaseResponse GetActiveLocations(int orgId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The method name says locations, but the route and the business call both use sites:
            // the result is whatever GetActiveSites returns for the organisation.
            return objIncidentsBLL.GetActiveSites(orgId);
        }

        /// <summary>
        /// Import Tickets
        /// </summary>
        /// <param name="orgId">Org Id</param>
        [Route("Organisations/{orgId}/ImportIncidents")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost]
        public async Task<BaseResponse> ImportIncidents(int orgId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only orgId is passed, and no file or body parameter is bound. The awaited
            // ImportIncidents result is returned directly.
            return await objIncidentsBLL.ImportIncidents(orgId);
        }

        /// <summary>
        /// api to get report of questions for the given organization
        /// </summary>
        /// <param name="orgId">organization id</param>
        /// <returns>Returns question report</returns>
        [Route("Reports/Organisation/{orgId}/ReportType/{reportType}")]
        [Handlers.Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Reports", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public BaseResponse GetIncidentStatsReport(int orgId, int reportType, [FromUri] IncidentStatReportFilter reportFilter)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // reportType comes from the route and reportFilter from the query string. All three
            // values go to GetIncidentStatsReport, which interprets the integer reportType.
            return objIncidentsBLL.GetIncidentStatsReport(orgId, reportType, reportFilter);
        }
        /// <summary>
        /// api to get report of questions for the given organization
        /// </summary>
        /// <param name="orgId">organization id</param>
        /// <returns>Returns question report</returns>
        [Route("Reports/Organisation/{orgId}/ReportType/{reportType}/Export")]
        [Handlers.Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost]
        public BaseResponse GetIncidentStatsReportToCSV(int orgId, int reportType, [FromBody] IncidentStatReportFilter reportFilter)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // POST variant of the same report, with the filter read from the body. It calls
            // GetIncidentStatsReportToCSV with a fixed false as the fourth argument, and the call
            // is synchronous.
            return objIncidentsBLL.GetIncidentStatsReportToCSV(orgId, reportType, reportFilter, false);
        }

        /// <summary>
        /// Same "Incidents" route as the POST GetAllIncidents, selected for GET. It binds
        /// IncidentsFilter from the query string and calls the same IncidentsBLL.Get. Its
        /// attributes differ: OWNED_ORGS authorisation and a Tickets read check, with OrgId read
        /// from the query.
        /// </summary>
        [HttpGet]
        [Handlers.Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Incidents")]
        public async Task<BaseResponse> GetAllAppIncidents([FromUri] IncidentsFilter objIncidentFilter)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var response = await objIncidentsBLL.Get(objIncidentFilter);
            return response;
        }
        /// <summary>
        /// Get incidents details by Search filter for ProductSupport tool
        /// </summary>
        /// <param name="ticketsFilter">Object of tickets Filter type</param>
        /// <returns>Return list of matched incidents</returns>
        [HttpGet]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "OrganisationId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Tickets")]
        public BaseResponse GetAllTicketsForProductSupport([FromUri] TicketsFilter ticketsFilter)
        {
            // TicketsFilter is a separate model, and the organisation-access attribute reads its
            // OrganisationId query property rather than OrgId. GetAllTickets is called
            // synchronously.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objIncidentsBLL.GetAllTickets(ticketsFilter);
        }

        /// <summary>
        /// Export OSHA300 Excel File
        /// </summary>
        /// <param name="oSHAExcel">Object for request parameters</param>
        /// <returns></returns>
        [HttpGet]
        [Route("Incidents/Export-OSHA300-Excel")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        public BaseResponse ExportOSHA300Excel([FromUri] OSHAExcelFilter oSHAExcel)
        {
            // OSHAExcelFilter is bound from the query string and handed whole to
            // ExportOSHA300Excel. This action and the 301 export below name their local
            // IncidentsBLL differently but build it the same way.
            IncidentsBLL IncBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return IncBLL.ExportOSHA300Excel(oSHAExcel);
        }

        /// <summary>
        /// Export OSHA301 Excel File
        /// </summary>
        /// <param name="incidentId"> OSHA Incident Id </param>
        /// <returns></returns>
        [HttpGet]
        [Route("Incidents/Export-OSHA301-Excel")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        public BaseResponse ExportOSHA301Excel(int incidentId)
        {
            // incidentId is not in the route template, so it is read from the query string. It
            // selects the single incident passed to ExportOSHA301Excel.
            IncidentsBLL IncBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return IncBLL.ExportOSHA301Excel(incidentId);
        }

        /// <summary>
        /// The route starts with lower-case, singular "organisation". Web API matches literal route
        /// segments case-insensitively, so "Organisation/..." requests reach it too. GetSiteImages
        /// receives the organisation and location id.
        /// </summary>
        [Route("organisation/{orgId}/IncidentLocations/{id}/Images")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public BaseResponse GetSiteImages(int orgId, int id)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objIncidentsBLL.GetSiteImages(orgId, id);
        }

        /// <summary>
        /// To get list of tasks associated with a particular ticket
        /// </summary>
        /// <param name="orgId">OrganisationId</param>
        /// <param name="incidentId">TicketId</param>
        [HttpGet]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/Incident/{incidentId}/AssociatedTasks")]
        public async Task<BaseResponse> GetIncidentAssociatedTasks(int orgId, int incidentId)
        {
            // Uses the singular "Organisation/{orgId}/Incident/..." prefix. Both route ids are
            // forwarded to GetIncidentAssociatedTasks and its awaited result is returned.
            IncidentsBLL objBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetIncidentAssociatedTasks(orgId, incidentId);
        }

        /// <summary>
        /// To get ticket statuses for organisation
        /// </summary>
        /// <param name="orgId">OrganisationId</param>
        [HttpGet]
        [Handlers.Authorise(AuthType.OWNED_ORGS, true)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TicketStatuses")]
        public async Task<BaseResponse> GetTicketStatusesByOrgId(int orgId)
        {
            // Forwards orgId to GetTicketStatusesByOrgId. GetIncidentStatusesByOrgId near the end
            // of the controller is a separate business method on a separate route.
            IncidentsBLL objBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetTicketStatusesByOrgId(orgId);
        }

        /// <summary>
        /// To get list of incidents associated with a particular user
        /// </summary>
        /// <param name="orgId">OrganisationId</param>
        /// <param name="userId">UserId</param>
        [HttpGet]
        [Route("Organisation/{orgId}/Users/{userId}/AssociatedIncidents")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAssociatedIncidents(int orgId, int userId, [FromBody] IncidentsFilter objIncidentFilter)
        {
            // orgId and userId come from the route, and the IncidentsFilter from the request body
            // because of [FromBody]. All three are passed to GetAssociatedIncidents.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.GetAssociatedIncidents(orgId, userId, objIncidentFilter);
        }

        /// <summary>
        /// Gets locations for dropdown by Filters
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="sitesFilterParams">site filter</param>
        /// <returns>locations</returns>
        [Route("Organisations/{orgId}/IncidentLocations/Dropdown")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, useForeignKey: false)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        public BaseResponse GetLocations(int orgId, [FromUri] SitesFilterParam sitesFilterParams)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Overload of GetLocations on the Dropdown route, without userId. It calls
            // GetDropdownLocations, not GetLocations, so the dropdown list and the full list come
            // from different business methods.
            return objIncidentsBLL.GetDropdownLocations(orgId, sitesFilterParams);
        }


        /// <summary>
        /// To get list of sites
        /// </summary>
        /// <param name="orgId">OrganisationId</param>
        /// <param name="siteId">siteId</param>
        [HttpGet]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Sites/{siteId}/History")]
        [Handlers.MimetoAuthorise(ModuleName = "Sites", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSitesHistory(int orgId, int siteId)
        {
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Fixes the entity-type argument of GetSitesHistoryAsync to SiteEntityType.Site, and
            // passes the organisation and site ids from the route with it.
            return await objIncidentsBLL.GetSitesHistoryAsync(orgId, siteId, SiteEntityType.Site);
        }


        /// <summary>
        /// Get No. of Incidents of all status
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="siteId">siteId</param>
        /// <param name="filter">filter request dto</param>
        /// <returns>Dashboard Counts of Filtered Tickets</returns>
        [HttpGet]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/Site/{siteId}/Counts")]
        public async Task<BaseResponse> GetIncidentsCounts(int orgId, int siteId, [FromUri] DashboardTicketCountFilters filter)
        {
            // siteId comes from the route and DashboardTicketCountFilters from the query string.
            // GetIncidentsCounts is awaited and its result returned as is.
            IncidentsBLL objBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetIncidentsCounts(orgId, siteId, filter);
        }

        /// <summary>
        /// Get No. of Incidents of all status for multiple sites
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="filter">filter request dto</param>
        /// <returns>Dashboard Counts of Filtered Tickets</returns>
        [HttpPost]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Incidents/Counts")]
        public async Task<BaseResponse> GetMultiSiteIncidentsCounts(int orgId, [FromBody] MultiDashboardCountFilters filter)
        {
            // POST counterpart with no siteId in the route. The MultiDashboardCountFilters arrive
            // in the body and go with orgId to GetMultiSiteIncidentsCounts.
            IncidentsBLL objBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetMultiSiteIncidentsCounts(orgId, filter);
        }

        /// <summary>
        /// IncidentsFilter is a complex type on a POST, so Web API reads it from the body even
        /// without [FromBody]. It is passed with the route orgId to GetAllTicketStatusCountAsync.
        /// </summary>
        [HttpPost]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TicketStatus/Counts")]
        public async Task<BaseResponse> GetTicketStatusCount(int orgId, IncidentsFilter objIncidentFilter)
        {
            IncidentsBLL objBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetAllTicketStatusCountAsync(orgId, objIncidentFilter);
        }

        /// <summary>
        /// To send ticket extension request
        /// </summary>
        /// <param name="orgId">OrganisationId</param>
        [HttpPost]
        [Route("Organisations/{orgId}/Tickets/{ticketId}/RequestExtension")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Handlers.MimetoAuthorise(ModuleName = "Tickets", Read = 2)]
        [Handlers.UserOrganisationAccess(ModuleName = ModuleNameEnum.Tickets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]

        public async Task<BaseResponse> RequestTicketsExtension(int orgId, int ticketId, [FromBody] TicketsExtensionRequestDTO request)
        {
            // The organisation and ticket ids come from the route and the
            // TicketsExtensionRequestDTO from the body. All three reach RequestTicketsExtension,
            // whose awaited result is returned.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.RequestTicketsExtension(orgId, ticketId, request);
        }

        /// <summary>
        /// Create a new web-hook incident
        /// </summary>
        [Route("LorviRioIncident")]
        [Handlers.InternalAuthorise(AuthType.INTERNAL, true)]
        [HttpPost]
        public async Task<BaseResponse> RaiseLorviRioIncident()
        {
            // Rejects anything that is not multipart content before reading the body. Rejected
            // requests get a failed BaseResponse with an explanatory message rather than a thrown
            // HTTP error. This route is guarded by InternalAuthorise instead of Authorise.
            if (!Request.Content.IsMimeMultipartContent())
            {
                return new BaseResponse(ResponseStatus.Fail)
                {
                    Message = "Unsupported Media Type"
                };
            }

            // MultipartMemoryStreamProvider buffers every part in memory. ReadAsMultipartAsync
            // must complete before GetVal runs, because it is that call which fills
            // provider.Contents.
            MultipartMemoryStreamProvider provider = new MultipartMemoryStreamProvider();
            await Request.Content.ReadAsMultipartAsync(provider);

            // GetVal returns null for a field that is absent. Both values are still passed to
            // RaiseWebhookIncident, so the business layer sees null for a missing assetUid or
            // incidentDescription.
            string assetUid = await GetVal(provider, "assetUid");
            string incidentDescription = await GetVal(provider, "incidentDescription");
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.RaiseWebhookIncident(assetUid, incidentDescription);
        }

        /// <summary>
        /// Finds the first multipart part whose Content-Disposition name matches key, ignoring case
        /// and surrounding quotes, and returns its body as text. It returns null when no part
        /// matches.
        /// </summary>
        private async Task<string> GetVal(MultipartMemoryStreamProvider provider, string key)
        {
            // The name parameter usually arrives quoted, hence the Trim. For example, a part sent
            // with name="AssetUID" has Name "\"AssetUID\"", which trims to AssetUID and matches
            // "assetUid" under OrdinalIgnoreCase. Parts with no name are skipped, and a repeated
            // field resolves to its first occurrence.
            var content = provider.Contents.FirstOrDefault(c => c.Headers.ContentDisposition.Name != null &&
                                                               c.Headers.ContentDisposition.Name.Trim('\"')
                                                                .Equals(key, StringComparison.OrdinalIgnoreCase));
            if (content != null)
            {
                return await content.ReadAsStringAsync();
            }
            return null;
        }

        /// <summary>
        /// Gets the list of Incident Statuses
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <returns>Returns list of Incident Statuses</returns>
        [Route("Organisations/{orgId}/IncidentStatuses")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, true)]
        [HttpGet]
        public async Task<BaseResponse> GetIncidentStatusesByOrgId(int orgId)
        {
            // Calls GetIncidentStatusesByOrgId, distinct from GetTicketStatusesByOrgId above, and
            // declares only the TOKEN_VALIDATION Authorise attribute.
            IncidentsBLL objBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetIncidentStatusesByOrgId(orgId);
        }

        /// <summary>
        /// Gets list of areas tagged to help in filter tickets 
        /// </summary>
        /// <param name="orgId">orgId</param>
        ///  <param name="areaFilter">areaFilter</param>
        /// <returns>Returns list of areas</returns>
        [Route("Organisations/{orgId}/Areas")]
        [Handlers.Authorise(AuthType.TOKEN_VALIDATION, useForeignKey: true)]
        [HttpGet]
        public async Task<BaseResponse> GetOrgAreas(int orgId, [FromUri] AreaFilter areaFilter)
        {
            // orgId from the route and the query-bound AreaFilter go to GetOrgAreas. Its awaited
            // result is returned unchanged.
            IncidentsBLL objIncidentsBLL = new IncidentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objIncidentsBLL.GetOrgAreas(orgId, areaFilter);
        }
    }

}
