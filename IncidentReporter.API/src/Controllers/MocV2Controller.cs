/*
 * Routes the Moc V2 records of one organisation to MocV2Bll for create, update, get, list, delete,
 * list export and single-record PDF export. The constructor caches the connection string. Each
 * action creates a MocV2Bll from that string and CurrentUserDetails, awaits one method and returns
 * its BaseResponse unchanged. Permission checks come entirely from the attributes, and
 * UserOrganisationAccess reads orgId from the route.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    public class MocV2Controller : BaseController
    {
        readonly string _connectionString;
        public MocV2Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Every action keeps the same filter stack, and only the MimetoAuthorise flag differs. It
        /// is Create here, on the PUT and on the list export. It is Update on the DELETE, and Read
        /// on both GETs and on the list POST.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/MocV2")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateMocV2Async(int orgId, [FromBody] CreateMocV2RequestDto request)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.CreateMocV2Async(orgId, request);
        }

        /// <summary>
        /// mocId comes from the route and the changes come from the JSON body. All three values go
        /// to the BLL together with orgId.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{orgId}/MocV2/{mocId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateMocV2ByIdAsync(int orgId, int mocId, [FromBody] UpdateMocV2RequestDto request)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.UpdateMocV2ByIdAsync(orgId, mocId, request);
        }

        [HttpGet]
        [Route("Organisations/{orgId}/MocV2/{mocId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocV2ByIdAsync(int orgId, int mocId)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.GetMocV2ByIdAsync(orgId, mocId);
        }

        /// <summary>
        /// POST is used so that the MocV2ListFilter can be sent as a body. The same filter type
        /// feeds ExportMocV2ListAsync, so the list and the export accept the same criteria.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/MocV2/All")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocV2ListAsync(int orgId, [FromBody] MocV2ListFilter filter)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.GetMocV2ListAsync(orgId, filter);
        }

        /// <summary>
        /// The delete is keyed only by orgId and mocId from the route. No body is read.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/MocV2/{mocId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteMocV2Async(int orgId, int mocId)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.DeleteMocV2Async(orgId, mocId);
        }
        [HttpPost]
        [Route("Organisations/{orgId}/MocV2/Export")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportMocV2ListAsync(int orgId, [FromBody] MocV2ListFilter filter)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.ExportMocV2ListAsync(orgId, filter);
        }

        /// <summary>
        /// This GET is keyed only by route values, so unlike the list export it needs no body. The
        /// PDF result comes back inside a BaseResponse, like every other action.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/MocV2/{mocId}/ExportPdf")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Moc V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MocV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportMocV2PDFAsync(int orgId,  int mocId)
        {
            var bll = new MocV2Bll(_connectionString, CurrentUserDetails);
            return await bll.ExportMocV2PDFAsync(orgId, mocId);
        }
    }
}
