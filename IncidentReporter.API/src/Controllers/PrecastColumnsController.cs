/*
 * Manages an organisation's precast columns over HTTP: list them with an optional element type,
 * create, update, delete, and run a seed action. Every action goes through the private Bll helper,
 * which builds a new PrecastColumnsBll from the stored connection string and CurrentUserDetails.
 * Each action returns the BLL's BaseResponse unchanged.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models.DTOs.Precast;
using IncidentReporter.API.Models;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Token and organisation checks are declared once on the class and apply to every action.
    /// Permission levels still differ per action, so each action keeps its own MimetoAuthorise.
    /// </summary>
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.Precast, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public class PrecastColumnsController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and read only by Bll().
        /// </summary>
        private readonly string _connectionString;

        public PrecastColumnsController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Builds a new instance on each call; each action calls it once, so no BLL state carries
        /// over between actions or requests.
        /// </summary>
        private PrecastColumnsBll Bll()
        {
            return new PrecastColumnsBll(_connectionString, this.CurrentUserDetails);
        }

        /// <summary>
        /// elementType comes from the query string and is null when omitted; GetColumnsAsync
        /// receives it as is.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/Precast/Columns")]
        [MimetoAuthorise(ModuleName = "Precast", Read = 2)]
        public async Task<BaseResponse> GetColumns(int orgId, [FromUri] string elementType = null)
        {
            return await Bll().GetColumnsAsync(orgId, elementType);
        }

        [HttpPost]
        [Route("Organisations/{orgId}/Precast/Columns")]
        [MimetoAuthorise(ModuleName = "Precast", Create = 2)]
        public async Task<BaseResponse> CreateColumn(int orgId, [FromBody] CreatePrecastColumnRequestDto request)
        {
            return await Bll().CreateColumnAsync(orgId, request);
        }

        /// <summary>
        /// Update is gated by Create, the same level as CreateColumn.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{orgId}/Precast/Columns/{columnId}")]
        [MimetoAuthorise(ModuleName = "Precast", Create = 2)]
        public async Task<BaseResponse> UpdateColumn(int orgId, int columnId, [FromBody] UpdatePrecastColumnRequestDto request)
        {
            return await Bll().UpdateColumnAsync(orgId, columnId, request);
        }

        /// <summary>
        /// Deleting needs the Update permission level.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/Precast/Columns/{columnId}")]
        [MimetoAuthorise(ModuleName = "Precast", Update = 2)]
        public async Task<BaseResponse> DeleteColumn(int orgId, int columnId)
        {
            return await Bll().DeleteColumnAsync(orgId, columnId);
        }

        /// <summary>
        /// Seeding is a POST with no body, gated by Create, and delegates to
        /// SeedWallPanelSpineAsync for the organisation in the route.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/Precast/Columns/Seed")]
        [MimetoAuthorise(ModuleName = "Precast", Create = 2)]
        public async Task<BaseResponse> SeedSpine(int orgId)
        {
            return await Bll().SeedWallPanelSpineAsync(orgId);
        }
    }
}
