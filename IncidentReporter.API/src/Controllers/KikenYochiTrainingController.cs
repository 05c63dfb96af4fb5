/*
 * Serves HTTP endpoints that create, edit, read, list, delete and export Kiken Yochi Training
 * records belonging to one organisation. Every action carries token validation, a
 * UserOrganisationAccess check on the orgId route value and a MimetoAuthorise flag for the "Kiken
 * Yochi Training" module. The body of each action builds a new KikenYochiTrainingBll from the
 * connection string and the caller's details and returns that layer's BaseResponse unchanged. The
 * only state the controller holds is the connection string read in its constructor.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.KikenYochiTraining;
using System;
using System.Threading.Tasks;
using System.Web.Http;


namespace IncidentReporter.API.Controllers
{
    public class KikenYochiTrainingController : BaseController
    {
        /// <summary>
        /// Read once in the constructor and handed unchanged to every KikenYochiTrainingBll the
        /// actions create.
        /// </summary>
        private readonly string _connectionString;
        public KikenYochiTrainingController()
        {
            // Looked up through AppConfig.Conn under the "CONNECTION_STRING" key, the same key the
            // other controllers in this area use.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The module name string here must match the one the permission check expects for
        /// hazard-prediction training. Both ModuleNameEnum and the MimetoAuthorise string identify the
        /// module, so keep the two in step.
        /// </summary>
        [HttpPost()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KikenYochiTraining, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Kiken Yochi Training", Create = 2)]
        [Route("Organisations/{orgId}/KikenYochiTraining")]
        public async Task<BaseResponse> CreateKikenYochiTrainingAsync(int orgId, [FromBody] CreateKikenYochiTrainingRequestDto request)
        {
            // A new BLL per request receives CurrentUserDetails from BaseController, so the
            // business layer works on behalf of the caller and no instance is shared between
            // actions.
            var bll = new KikenYochiTrainingBll(_connectionString, CurrentUserDetails);
            return await bll.CreateKikenYochiTrainingAsync(orgId, request);
        }

        /// <summary>
        /// Editing is checked against the Create flag in MimetoAuthorise, the same flag as
        /// creation, so changing that flag changes who may do both; the record id comes from the
        /// route, not the body.
        /// </summary>
        [HttpPut()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KikenYochiTraining, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Kiken Yochi Training", Create = 2)]
        [Route("Organisations/{orgId}/KikenYochiTraining/{kikenYochiTrainingId}")]
        public async Task<BaseResponse> UpdateKikenYochiTrainingAsync(int orgId, int kikenYochiTrainingId, [FromBody] UpdateKikenYochiTrainingRequestDto request)
        {
            var bll = new KikenYochiTrainingBll(_connectionString, CurrentUserDetails);
            return await bll.UpdateKikenYochiTrainingAsync(orgId, kikenYochiTrainingId, request);
        }

        /// <summary>
        /// Both the organisation id and the record id go to the BLL, so the organisation the access
        /// check ran against travels with the record lookup.
        /// </summary>
        [HttpGet()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KikenYochiTraining, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Kiken Yochi Training", Read = 2)]
        [Route("Organisations/{orgId}/KikenYochiTraining/{kikenYochiTrainingId}")]
        public async Task<BaseResponse> GetKikenYochiTrainingDetailsById(int orgId, int kikenYochiTrainingId)
        {
            var bll = new KikenYochiTrainingBll(_connectionString, CurrentUserDetails);
            return await bll.GetKikenYochiTrainingDetailsByIdAsync(orgId, kikenYochiTrainingId);
        }

        /// <summary>
        /// The filter is an object in the JSON body, which is why listing is a POST on the literal
        /// segment All; it does not collide with the GET, PUT and DELETE routes on
        /// {kikenYochiTrainingId} because those use other verbs.
        /// </summary>
        [HttpPost()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KikenYochiTraining, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Kiken Yochi Training", Read = 2)]
        [Route("Organisations/{orgId}/KikenYochiTraining/All")]
        public async Task<BaseResponse> GetAllKikenYochiTraining(int orgId, [FromBody] KikenYochiTrainingFilterParamDto filter)
        {
            var bll = new KikenYochiTrainingBll(_connectionString, CurrentUserDetails);
            return await bll.GetAllKikenYochiTraining(orgId, filter);
        }

        /// <summary>
        /// Deletion is checked against the Update flag in MimetoAuthorise rather than a flag of its
        /// own.
        /// </summary>
        [HttpDelete()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KikenYochiTraining, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Kiken Yochi Training", Update = 2)]
        [Route("Organisations/{orgId}/KikenYochiTraining/{kikenYochiTrainingId}")]
        public async Task<BaseResponse> DeleteKikenYochiTrainingAsync(int orgId, int kikenYochiTrainingId)
        {
            var bll = new KikenYochiTrainingBll(_connectionString, CurrentUserDetails);
            return await bll.DeleteKikenYochiTrainingAsync(orgId, kikenYochiTrainingId);
        }

        /// <summary>
        /// Takes the same KikenYochiTrainingFilterParamDto as the All listing, so one filter shape
        /// drives both listing and export.
        /// </summary>
        [HttpPost()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KikenYochiTraining, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Kiken Yochi Training", Read = 2)]
        [Route("Organisations/{orgId}/KikenYochiTraining/Export")]
        public async Task<BaseResponse> ExportKikenYochiTrainingsAsync(int orgId, [FromBody] KikenYochiTrainingFilterParamDto filter)
        {
            var bll = new KikenYochiTrainingBll(_connectionString, CurrentUserDetails);
            return await bll.ExportKikenYochiTrainingsAsync(orgId, filter);
        }
    }
}
