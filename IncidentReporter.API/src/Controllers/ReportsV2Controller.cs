/*
 * Serves one organisation's reports-v2 records: create, update, fetch by id, filtered list,
 * delete, a filtered export and a per-record export. Each action constructs a ReportsV2Bll from
 * the configured connection string and the caller details inherited from BaseController. It
 * forwards its route and body values to one Bll method and returns the resulting BaseResponse
 * untouched. No state is shared between actions besides the connection string. The routes use the
 * lowercase hyphenated segment reports-v2, not the PascalCase segments of the other two
 * controllers.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ReportsV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ReportsV2Controller : BaseController
    {
        /// <summary>
        /// Per controller instance, and so per request under Web API; each Bll built below receives
        /// it.
        /// </summary>
        private readonly string _connectionString;

        public ReportsV2Controller()
        {
            // Looks up the value stored under this configuration key name; the key is not itself a
            // connection string.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// orgId is taken from the route and the record data from the body, and the Bll gets them
        /// as separate arguments.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2")]
        [MimetoAuthorise(ModuleName = "Reports V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateReportsV2Async(int orgId, [FromBody] CreateReportsV2RequestDto request)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.CreateReportsV2Async(orgId, request);
        }

        /// <summary>
        /// The record to change is named by the route id that is passed to the Bll next to the
        /// body.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2/{reportsV2Id}")]
        [MimetoAuthorise(ModuleName = "Reports V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateReportsV2Async(int orgId, int reportsV2Id, [FromBody] UpdateReportsV2RequestDto request)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.UpdateReportsV2Async(orgId, reportsV2Id, request);
        }

        /// <summary>
        /// Same template as the update and delete actions; the HTTP verb is what routes a request
        /// here.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2/{reportsV2Id}")]
        [MimetoAuthorise(ModuleName = "Reports V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetReportsV2DetailsById(int orgId, int reportsV2Id)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.GetReportsV2DetailsByIdAsync(orgId, reportsV2Id);
        }

        /// <summary>
        /// POST so the filter can travel as a body. The literal All and {reportsV2Id} share a
        /// depth, but the id routes answer only GET, PUT and DELETE, so they never compete.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2/All")]
        [MimetoAuthorise(ModuleName = "Reports V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllReportsV2(int orgId, [FromBody] ReportsV2FilterParamDto filter)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.GetAllReportsV2(orgId, filter);
        }

        /// <summary>
        /// Its permission attribute declares Update, the same right the update action uses.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2/{reportsV2Id}")]
        [MimetoAuthorise(ModuleName = "Reports V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteReportsV2Async(int orgId, int reportsV2Id)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.DeleteReportsV2Async(orgId, reportsV2Id);
        }

        /// <summary>
        /// Uses the same filter type as the All list, so one payload can list and then export the
        /// same set of records.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2/Export")]
        [MimetoAuthorise(ModuleName = "Reports V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportReportsV2Async(int orgId, [FromBody] ReportsV2FilterParamDto filter)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.ExportReportsV2Async(orgId, filter);
        }

        /// <summary>
        /// Unlike the contractor lifecycle record export, this action takes no optional section, so
        /// only the two route ids reach the Bll. Its extra Export segment keeps it apart from the
        /// plain GET on the record.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/reports-v2/{reportsV2Id}/Export")]
        [MimetoAuthorise(ModuleName = "Reports V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ReportsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportReportsV2PDFAsync(int orgId, int reportsV2Id)
        {
            var bll = new ReportsV2Bll(_connectionString, CurrentUserDetails);

            return await bll.ExportReportsV2PDFAsync(orgId, reportsV2Id);
        }
    }
}
