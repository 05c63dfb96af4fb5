/*
 * Serves HTTP endpoints for the precast elements of one organisation: filtered listing,
 * aggregation, lookup by id, create, update, bulk update and delete. Token validation and the
 * UserOrganisationAccess check on the orgId route value are declared on the class, so they apply
 * to every action, while each action adds its own MimetoAuthorise flag for the "Precast" module.
 * Each action builds a new PrecastElementsBll through Bll() and returns its BaseResponse
 * unchanged.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.Precast;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// UserOrganisationAccess reads the route value named "orgId", so every route template below
    /// must keep a placeholder with exactly that name.
    /// </summary>
    [Authorise(AuthType.TOKEN_VALIDATION)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.Precast, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public class PrecastElementsController : BaseController
    {
        private readonly string _connectionString;

        public PrecastElementsController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Creates a fresh BLL on each call from the connection string and CurrentUserDetails, so
        /// no business-layer state carries over from one action to the next.
        /// </summary>
        private PrecastElementsBll Bll() => new PrecastElementsBll(_connectionString, CurrentUserDetails);

        [HttpPost]
        [Route("Organisations/{orgId}/Precast/Elements/All")]
        [MimetoAuthorise(ModuleName = "Precast", Read = 2)]
        public async Task<BaseResponse> GetAll(int orgId, [FromBody] PrecastElementsFilter filter)
        {
            return await Bll().GetAsync(orgId, filter);
        }

        /// <summary>
        /// Takes the same PrecastElementsFilter as the All listing, so both endpoints accept one
        /// filter shape.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/Precast/Elements/Aggregate")]
        [MimetoAuthorise(ModuleName = "Precast", Read = 2)]
        public async Task<BaseResponse> Aggregate(int orgId, [FromBody] PrecastElementsFilter filter)
        {
            return await Bll().AggregateAsync(orgId, filter);
        }

        /// <summary>
        /// Element ids here are long, unlike the int record ids used by the other controllers.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/Precast/Elements/{elementId}")]
        [MimetoAuthorise(ModuleName = "Precast", Read = 2)]
        public async Task<BaseResponse> GetById(int orgId, long elementId)
        {
            return await Bll().GetByIdAsync(orgId, elementId);
        }

        [HttpPost]
        [Route("Organisations/{orgId}/Precast/Elements")]
        [MimetoAuthorise(ModuleName = "Precast", Create = 2)]
        public async Task<BaseResponse> Create(int orgId, [FromBody] CreatePrecastElementRequestDto request)
        {
            return await Bll().CreateAsync(orgId, request);
        }

        /// <summary>
        /// Updating, like the Bulk endpoint below, is checked against the Create flag, the same one
        /// as creation.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{orgId}/Precast/Elements/{elementId}")]
        [MimetoAuthorise(ModuleName = "Precast", Create = 2)]
        public async Task<BaseResponse> Update(int orgId, long elementId, [FromBody] UpdatePrecastElementRequestDto request)
        {
            return await Bll().UpdateAsync(orgId, elementId, request);
        }

        /// <summary>
        /// The literal Bulk segment is reached by POST, so it cannot be mistaken for the PUT and
        /// DELETE routes on {elementId}.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/Precast/Elements/Bulk")]
        [MimetoAuthorise(ModuleName = "Precast", Create = 2)]
        public async Task<BaseResponse> Bulk(int orgId, [FromBody] PrecastBulkUpdateRequestDto request)
        {
            return await Bll().BulkUpdateAsync(orgId, request);
        }

        /// <summary>
        /// Deletion is checked against the Update flag in MimetoAuthorise.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/Precast/Elements/{elementId}")]
        [MimetoAuthorise(ModuleName = "Precast", Update = 2)]
        public async Task<BaseResponse> Delete(int orgId, long elementId)
        {
            return await Bll().DeleteAsync(orgId, elementId);
        }
    }
}
