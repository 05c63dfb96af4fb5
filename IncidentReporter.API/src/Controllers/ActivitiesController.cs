/*
 * Exposes the Activities HTTP endpoints under Organisations/{orgId}/Activities and hands each call
 * straight to a new ActivitiesBll built from the configured connection string and the current
 * user's details. The controller holds no logic of its own. Route values and body DTOs pass
 * through unchanged, and the business layer's BaseResponse is returned as is. Create, update and
 * delete change data. The details, list, bulk export and single-item export actions only read.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.Activities;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Each action is guarded by the same attribute stack: Authorise, MimetoAuthorise for the
    /// "Activities" module, then UserOrganisationAccess reading orgId from the route, so the action
    /// body runs only after those filters pass.
    /// </summary>
    public class ActivitiesController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and shared by every action on this instance; the actions
        /// pass it to the business layer rather than opening connections here.
        /// </summary>
        private readonly string _connectionString;

        public ActivitiesController()
        {
            // The CONNECTION_STRING setting must be present in configuration; whatever
            // AppConfig.Conn returns is handed to every ActivitiesBll without further checks in
            // this class.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/Activities")]
        [MimetoAuthorise(ModuleName = "Activities", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateActivitiesAsync(int orgId, [FromBody] CreateActivitiesRequestDto request)
        {
            // A new business object is built for each call and bound to the caller through
            // CurrentUserDetails, so no service state is shared between requests.
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.CreateActivitiesAsync(orgId, request);
        }

        /// <summary>
        /// Update is gated by Create = 2 in MimetoAuthorise, the same level as creation, so any
        /// caller who may create an activity may also change one.
        /// </summary>
        [HttpPut]
        [Authorise]
        [Route("Organisations/{orgId}/Activities/{activitiesId}")]
        [MimetoAuthorise(ModuleName = "Activities", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateActivitiesAsync(int orgId, int activitiesId, [FromBody] UpdateActivitiesRequestDto request)
        {
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.UpdateActivitiesAsync(orgId, activitiesId, request);
        }

        /// <summary>
        /// Read-only lookup of one activity; orgId and activitiesId both come from the route and
        /// are forwarded together, so the business layer receives the organisation as well as the
        /// id.
        /// </summary>
        [HttpGet]
        [Authorise]
        [Route("Organisations/{orgId}/Activities/{activitiesId}")]
        [MimetoAuthorise(ModuleName = "Activities", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetActivitiesDetailsById(int orgId, int activitiesId)
        {
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.GetActivitiesDetailsByIdAsync(orgId, activitiesId);
        }

        /// <summary>
        /// Listing is a POST so the ActivitiesFilterParamDto can travel in the request body; the
        /// literal All segment sits where an id would otherwise appear, and the verb keeps it apart
        /// from the GET, PUT and DELETE id routes.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/Activities/All")]
        [MimetoAuthorise(ModuleName = "Activities", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllActivities(int orgId, [FromBody] ActivitiesFilterParamDto filter)
        {
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.GetAllActivities(orgId, filter);
        }

        /// <summary>
        /// Delete is gated by Update = 2 in MimetoAuthorise, so the update permission also covers
        /// removal.
        /// </summary>
        [HttpDelete]
        [Authorise]
        [Route("Organisations/{orgId}/Activities/{activitiesId}")]
        [MimetoAuthorise(ModuleName = "Activities", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteActivitiesAsync(int orgId, int activitiesId)
        {
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.DeleteActivitiesAsync(orgId, activitiesId);
        }

        /// <summary>
        /// Uses the same filter DTO and POST shape as the list action, so a client can export
        /// exactly the set it has been viewing.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/Activities/Export")]
        [MimetoAuthorise(ModuleName = "Activities", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportActivitiesAsync(int orgId, [FromBody] ActivitiesFilterParamDto filter)
        {
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.ExportActivitiesAsync(orgId, filter);
        }

        /// <summary>
        /// Single-record export takes no body; like every other action it returns a BaseResponse
        /// from the business call.
        /// </summary>
        [HttpGet]
        [Authorise]
        [Route("Organisations/{orgId}/Activities/{activitiesId}/Export")]
        [MimetoAuthorise(ModuleName = "Activities", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Activities, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportActivitiesPDFAsync(int orgId, int activitiesId)
        {
            var service = new ActivitiesBll(_connectionString, CurrentUserDetails);
            return await service.ExportActivitiesPDFAsync(orgId, activitiesId);
        }
    }
}
