/*
 * Exposes HTTP endpoints for nominations, for nomination statuses and for the user list on the
 * nomination page, all under Organisations/{orgId}/Nominations. Each action builds its own
 * NominationsBll from a connection string and CurrentUserDetails, awaits a single Bll method and
 * returns its BaseResponse as is. Token validation, a module permission and an organisation-access
 * check on the route's orgId are attached to each action. The batch-scheduling action instead uses
 * the OWNED_ORGS check. Both delete actions forward to the Bll's soft-delete methods.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models.DTOs.Nominations;
using IncidentReporter.DAL.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class NominationsController : BaseController
    {
        /// <summary>
        /// Read by the constructor and reused by every action except ScheduleBatchesForTniAsync,
        /// which looks the value up again for itself.
        /// </summary>
        private readonly string _connectionString;

        public NominationsController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// List endpoint via POST. The filters parameter has no FromBody attribute, but Web API
        /// binds complex parameter types from the request body by default, so the filter still
        /// arrives as JSON in the body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/All")]
        public async Task<BaseResponse> GetAllNominationsAsync(int orgId, NominationsFilterParamDto filters)
        {
            // A new Bll per request carries the current caller's details into the business layer.
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse result = await bll.GetAllNominationsAsync(orgId, filters);
            return result;
        }

        /// <summary>
        /// Single nomination by id. The status GET route puts the literal Nomination-Statuses where
        /// this template has {nominationId}. Web API attribute routing ranks literal segments above
        /// parameters, so that path reaches GetNominationsStatusesAsync instead.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/{nominationId}")]
        public async Task<BaseResponse> GetNominationsByIdAsync(int orgId, int nominationId)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse result = await bll.GetNominationsByIdAsync(orgId, nominationId);
            return result;
        }

        /// <summary>
        /// These attributes are written as one bracketed list and apply exactly as the separate
        /// ones on the other actions do.
        /// </summary>
        [HttpPost,
        Authorise(AuthType.TOKEN_VALIDATION),
        MimetoAuthorise(ModuleName = "Nominations", Create = 2),
        UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations")]
        public async Task<BaseResponse> CreateNominationsAsync(int orgId, [FromBody] NominationsRequestDto request)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.CreateNominationsAsync(orgId, request);
            return response;
        }


        /// <summary>
        /// Update reuses the create DTO, and the nomination to change is given by the route id.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/{nominationId}")]
        public async Task<BaseResponse> UpdateNominationsByIdAsync(int orgId, int nominationId, [FromBody] NominationsRequestDto request)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.UpdateNominationsByIdAsync(orgId, nominationId, request);

            return response;
        }

        /// <summary>
        /// Forwards to SoftDeleteNominationsByIdAsync, and the Bll decides what happens to the
        /// stored row. The permission is declared through the Update property.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/{nominationId}")]
        public async Task<BaseResponse> DeleteNominationsByIdAsync(int orgId, int nominationId)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.SoftDeleteNominationsByIdAsync(orgId, nominationId);
            return response;
        }

        /// <summary>
        /// Takes only orgId, so no filtering or paging is applied at this layer.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/Nomination-Statuses")]
        public async Task<BaseResponse> GetNominationsStatusesAsync(int orgId)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse result = await bll.GetNominationsStatusesAsync(orgId);
            return result;
        }

        /// <summary>
        /// Shares its route with the statuses GET and is separated from it only by HTTP method. Its
        /// body DTO is the same one the status update takes.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/Nomination-Statuses")]
        public async Task<BaseResponse> CreateNominationsStatusAsync(int orgId, [FromBody] NominationsStatusRequestDto request)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.CreateNominationsStatusAsync(orgId, request);
            return response;
        }

        /// <summary>
        /// The status to change is identified by nominationStatusId from the route.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/Nomination-Statuses/{nominationStatusId}")]
        public async Task<BaseResponse> UpdateNominationsStatusByIdAsync(int orgId, int nominationStatusId, [FromBody] NominationsStatusRequestDto request)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);

            BaseResponse response = await bll.UpdateNominationsStatusByIdAsync(orgId, nominationStatusId, request);
            return response;
        }

        /// <summary>
        /// Like the nomination delete, this forwards to a soft-delete method in the Bll.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/Nomination-Statuses/{nominationStatusId}")]
        public async Task<BaseResponse> DeleteNominationsStatusByIdAsync(int orgId, int nominationStatusId)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.SoftDeleteNominationsStatusByIdAsync(orgId, nominationStatusId);
            return response;
        }

        /// <summary>
        /// Returns users for the nomination page. As with the nomination list, the filter is bound
        /// from the body by default. The literal Users segment sits where {nominationId} would be,
        /// but the id template has no POST action, so the two never collide.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Nominations", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/Users")]
        public async Task<BaseResponse> GetAllUsersForNominationPageAsync(int orgId, NominationsUsersFilterParamDto filters)
        {
            NominationsBll bll = new NominationsBll(_connectionString, CurrentUserDetails);
            BaseResponse result = await bll.GetAllUsersForNominationPageAsync(orgId, filters);
            return result;
        }

        /// <summary>
        /// Schedule Batches For Tni
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, skipForSystemUser: true)]
        [MimetoAuthorise(ModuleName= "Nominations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Nominations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Nominations/Schedule-Batches")]

        public async Task<BaseResponse> ScheduleBatchesForTniAsync(int orgId, ScheduleBatchesDto request)
        {
            // Reads the same configuration key as the constructor into a local that hides the
            // field within this method. The Bll below receives this newly read value.
            string _connectionString = AppConfig.Conn("CONNECTION_STRING");
            
            // This action is guarded by Authorise with OWNED_ORGS and skipForSystemUser rather
            // than TOKEN_VALIDATION, so its caller requirements differ from the rest of the
            // controller.
            NominationsBll service = new NominationsBll(_connectionString, CurrentUserDetails);

            // The request is not inspected here. It is passed whole to the Bll together with
            // orgId.
            BaseResponse response = await service.ScheduleBatchesForTniAsync(orgId, request);
            return response;
        }


    }




}
