/*
 * Serves HTTP endpoints for inspections within one organisation. Each action builds a new
 * InspectionV2Bll from the configured connection string and CurrentUserDetails, awaits one
 * matching method, and returns its BaseResponse unchanged. Route values and body DTOs pass
 * straight through with no checks here, so validation and data access live in the business layer.
 * The attributes on most actions name a module and an access level, and the organisation attribute
 * reads orgId from the route. The only state shared between actions is the connection string,
 * which is set once per controller instance.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.InspectionV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class InspectionV2Controller : BaseController
    {
        /// <summary>
        /// This is set only in the constructor and handed to every business service an action
        /// creates, so all actions on one instance use the same database settings.
        /// </summary>
        private readonly string _connectionString;
        public InspectionV2Controller()
        {
            // ASP.NET Web API creates a controller per request, so this setting lookup runs on
            // every request rather than once per process.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Creates an inspection under orgId from the body DTO and passes orgId first, matching the
        /// Bll's parameter order.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateInspectionV2Async(int orgId, [FromBody] CreateInspectionV2RequestDto request)
        {
            // A new service per call keeps the CurrentUserDetails captured for this request from
            // leaking into any other request.
            var businessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await businessService.CreateInspectionV2Async(orgId, request);
        }

        /// <summary>
        /// Adds a scheduled occurrence under an existing inspection, and passes orgId and
        /// inspectionId to the Bll in route order.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/InspectionV2/{inspectionId}/ScheduledOccurrences")]
        public async Task<BaseResponse> CreateScheduledOccurrenceAsync(int orgId, int inspectionId, [FromBody] CreateScheduledInspectionV2RequestDto request)
        {
            var businessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await businessService.CreateScheduledOccurrenceAsync(orgId, inspectionId, request);
        }

        /// <summary>
        /// This shares its route template with the GET and DELETE actions below, and the HTTP verb
        /// alone decides which one runs.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2/{inspectionId}")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateInspectionV2ByIdAsync(int orgId, int inspectionId, [FromBody] UpdateInspectionV2RequestDto request)
        {
            var businessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await businessService.UpdateInspectionV2ByIdAsync(orgId, inspectionId, request);
        }

        /// <summary>
        /// A read by id, where both route values bind to int, so a non-numeric segment does not
        /// reach this action.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2/{inspectionId}")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionV2ByIdAsync(int orgId, int inspectionId)
        {
            var businessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await businessService.GetInspectionV2ByIdAsync(orgId, inspectionId);
        }

        /// <summary>
        /// The filter travels in a POST body rather than the query string. The id template on this
        /// path serves only GET, PUT and DELETE, so a POST to the literal "All" segment cannot
        /// collide with it.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2/All")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInspectionsV2Async(int orgId, [FromBody] InspectionV2FilterParamDto filter)
        {
            var _workPermitBusinessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.GetInspectionsV2Async(orgId, filter);
        }

        /// <summary>
        /// Both ids come from the route, and the result is the Bll's response returned as it is.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2/{inspectionId}")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteInspectionV2ByIdAsync(int orgId, int inspectionId)
        {
            var _workPermitBusinessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.DeleteInspectionV2ByIdAsync(orgId, inspectionId);
        }

        /// <summary>
        /// This takes the same InspectionV2FilterParamDto as the list endpoint, so a filter built
        /// for "All" can be sent here unchanged.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2/Export")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInspectionsV2Async(int orgId, [FromBody] InspectionV2FilterParamDto filter)
        {
            var _workPermitBusinessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.ExportInspectionsV2Async(orgId, filter);
        }
        /// <summary>
        /// A single-inspection export uses GET on "{inspectionId}/Export", which is separate from
        /// the POST "Export" above that works on a filtered list.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/InspectionV2/{inspectionId}/Export")]
        [MimetoAuthorise(ModuleName = "Inspection V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inspection, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInspectionV2PDFAsync(int orgId, int inspectionId)
        {
            var _workPermitBusinessService = new InspectionV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.ExportInspectionV2PDFAsync(orgId, inspectionId);
        }
    }
}
