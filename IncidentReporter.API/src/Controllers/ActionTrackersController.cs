/*
 * Exposes HTTP endpoints for action trackers within one organisation, each a thin pass-through to
 * ActionTrackersBll. Every action builds a fresh ActionTrackersBll from a connection string and
 * the base controller's CurrentUserDetails, awaits one BLL method and returns its BaseResponse
 * unchanged. Each action declares the same token-validation attribute, a MimetoAuthorise
 * permission for the "Action Trackers" module and an organisation-access check that reads orgId
 * from the route. No action validates or maps anything itself.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using MimetoAuthorise = IncidentReporter.API.Handlers.MimetoAuthorise;

namespace IncidentReporter.API.Controllers
{
    public class ActionTrackersController : BaseController
    {
        /// <summary>
        /// Read once per controller instance; Web API creates a controller per request, so this
        /// configuration lookup runs on every request.
        /// </summary>
        private readonly string _connectionString;
        public ActionTrackersController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The route's {orgId} binds by name to the orgId parameter, which the organisation-access
        /// attribute also reads from the route; the tracker fields come from the JSON body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateActionTrackerAsync(int orgId, [FromBody] RequestActionTrackerDto request)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.CreateActionTrackerAsync(orgId, request);
        }
        
        /// <summary>
        /// The template placeholder {actionTrackerIdId} must keep exactly the same name as the
        /// method parameter, or Web API cannot bind the id from the URL.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers/{actionTrackerIdId}")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateActionTrackerByIdAsync(int orgId, int actionTrackerIdId, [FromBody] UpdateActionTrackersRequestDto request)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.UpdateActionTrackerByIdAsync(orgId, actionTrackerIdId, request);
        }
        
        /// <summary>
        /// Shares its template with the PUT above, so the HTTP verb alone decides between reading
        /// and updating.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers/{actionTrackerIdId}")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetActionTrackerByIdAsync(int orgId, int actionTrackerIdId)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.GetActionTrackerByIdAsync(orgId, actionTrackerIdId);
        }
        
        /// <summary>
        /// Listing uses POST so that the ActionTrackerListFilter can travel in the request body;
        /// the literal segment All keeps this route apart from the id-based ones.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers/All")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetActionTrackersAsync(int orgId, [FromBody] ActionTrackerListFilter filter)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.GetActionTrackersAsync(orgId, filter);
        }

        /// <summary>
        /// Uses the same id binding as the GET above, with a trailing Export segment; whatever the
        /// export produces reaches the client only inside the BLL's BaseResponse.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers/{actionTrackerIdId}/Export")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportActionTrackerPDFAsync(int orgId, int actionTrackerIdId)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.ExportActionTrackerPDFAsync(orgId, actionTrackerIdId);
        }
        
        /// <summary>
        /// Takes the same filter type as the listing endpoint, so a client can export the set it
        /// listed by posting the same body here.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers/Export")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportActionTrackersAsync(int orgId, [FromBody] ActionTrackerListFilter filter)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.ExportActionTrackersAsync(orgId, filter);
        }
        
        /// <summary>
        /// Here the placeholder is {actionTrackerId}, matching this method's own parameter name;
        /// the BLL method has no Async suffix but is still awaited.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Action-Trackers/{actionTrackerId}")]
        [MimetoAuthorise(ModuleName = "Action Trackers", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ActionTrackers, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteFirByIdAsync(int orgId, int actionTrackerId)
        {
            ActionTrackersBll bll = new ActionTrackersBll(_connectionString, CurrentUserDetails);
            return await bll.DeleteActionTrackerById(orgId, actionTrackerId);
        }
        
        /// <summary>
        /// Only orgId is bound from the request; no body parameter is declared, so nothing else is
        /// passed to the BLL call.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Action Trackers", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Action-Trackers/UploadAttachments")]
        public async Task<BaseResponse> UploadActionTrackerAttachments(int orgId)
        {
            // Fetches the connection string from configuration directly instead of using the field
            // set in the constructor; both use the same CONNECTION_STRING lookup.
            ActionTrackersBll bll = new ActionTrackersBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UploadActionTrackersAttachments(orgId);
        }
        
    }
}
