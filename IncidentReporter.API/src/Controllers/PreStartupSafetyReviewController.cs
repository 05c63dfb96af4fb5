/*
 * Exposes pre-startup safety review operations as HTTP endpoints scoped to an organisation, with
 * orgId taken from every route. Each action follows the same path: the attribute filters on it run
 * first, then the action builds a fresh PreStartupSafetyReviewBLL from the connection string read
 * in the constructor and the CurrentUserDetails inherited from BaseController. It then awaits one
 * BLL method and returns that BaseResponse unchanged. Actions share no state except the connection
 * string, and no logic lives here, so validation and data access for these endpoints sit in the
 * BLL.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Inherits CurrentUserDetails from BaseController, and each action passes it to the BLL so the
    /// business layer receives the caller's details along with the request data.
    /// </summary>
    public class PreStartupSafetyReviewController : BaseController
    {
        /// <summary>
        /// Assigned only in the constructor and only read afterwards; every action passes it to a
        /// new BLL instance.
        /// </summary>
        private readonly string _connectionString;

        public PreStartupSafetyReviewController()
        {
            // ASP.NET Web API creates a controller per request, so this configuration lookup runs
            // for every incoming call rather than once per process.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// API to Create new PreStartupSafetyReview
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePreStartupSafetyReviewAsync(int orgId, [FromBody] CreatePreStartupSafetyReviewRequestDto request)
        {
            // A new BLL is built per call rather than kept in a field, so it always carries the
            // current request's user details.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            // The BLL's BaseResponse is returned as is, so success, failure and payload are all
            // decided in the BLL.
            return await preStartupSafetyReviewBll.CreatePreStartupSafetyReviewAsync(orgId, request);
        }

        /// <summary>
        /// API to Update PreStartupSafetyReview
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews/{pssrId}")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePreStartupSafetyReviewByIdAsync(int orgId, int pssrId, [FromBody] UpdatePreStartupSafetyReviewRequestDto request)
        {
            // The record to change is identified by the route's pssrId, which is passed alongside
            // orgId and the body DTO.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            // Same delegation pattern as create: the route ids and body go straight through with
            // no checks here.
            return await preStartupSafetyReviewBll.UpdatePreStartupSafetyReviewByIdAsync(orgId, pssrId, request);
        }

        /// <summary>
        /// API to Get PreStartupSafetyReview Details by Id
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews/{pssrId}")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPreStartupSafetyReviewDetailsByIdAsync(int orgId, int pssrId)
        {
            // Reads carry no body; orgId and pssrId from the route are the only inputs besides the
            // user details.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            return await preStartupSafetyReviewBll.GetPreStartupSafetyReviewDetailsByIdAsync(orgId, pssrId);
        }

        /// <summary>
        /// API to Manage Pre-Startup Safety Review List using filters
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews/All")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPreStartupSafetyReviewListAsync(int orgId, [FromBody] PreStartupSafetyReviewFilterParamDto filter)
        {
            // Listing uses POST so that the filter can travel in the request body instead of the
            // query string.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            return await preStartupSafetyReviewBll.GetPreStartupSafetyReviewListAsync(orgId, filter);
        }

        /// <summary>
        /// API to Delete Pre-Startup Safety Review by id
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews/{pssrId}")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeletePreStartupSafetyReviewByIdAsync(int orgId, int pssrId)
        {
            // Delete takes the same pair of route ids as the single-record read and passes them
            // unchanged.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            return await preStartupSafetyReviewBll.DeletePreStartupSafetyReviewByIdAsync(orgId, pssrId);
        }

        /// <summary>
        /// API to Export all PreStartupSafetyReview list
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews/Export")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPreStartupSafetyReviewsAsync(int orgId, [FromBody] PreStartupSafetyReviewFilterParamDto filter)
        {
            // Export takes the same filter DTO type as the list endpoint, so one filter shape
            // drives both listing and export.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            return await preStartupSafetyReviewBll.ExportPreStartupSafetyReviewsAsync(orgId, filter);
        }

        /// <summary>
        /// Api to export PSSR to PDF
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/PreStartupSafetyReviews/{pssrId}/ExportPDF")]
        [MimetoAuthorise(ModuleName = "Pre Startup Safety Review", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreStartupSafetyReview, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPssrPDF(int orgId, int pssrId, int? sectionId = null)
        {
            // sectionId is not in the route template, so Web API binds it from the query string
            // and passes null when it is omitted. For example, GET
            // Organisations/5/PreStartupSafetyReviews/9/ExportPDF?sectionId=3 yields orgId 5,
            // pssrId 9 and sectionId 3, while dropping the query gives sectionId null.
            PreStartupSafetyReviewBLL preStartupSafetyReviewBll = new PreStartupSafetyReviewBLL(_connectionString, CurrentUserDetails);
            return await preStartupSafetyReviewBll.ExportPreStartupSafetyReviewPdfAsync(orgId, pssrId, sectionId);
        }
    }
}
