/*
 * Routes create, list, update and file-upload requests for an organisation's employee recognitions
 * to EmployeeRecognitionBll and returns its BaseResponse unchanged. The connection string is
 * resolved once when the controller is constructed and shared by every action, while a new BLL is
 * built per call with the current user. All actions require token validation and an
 * EmployeeRecognition-module access check on the route's orgId.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    public class EmployeeRecognitionController : BaseController
    {
        private readonly string _connectionString;

        public EmployeeRecognitionController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// POST, GET and PUT share this route template, and the verb attribute alone picks the
        /// action.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/EmployeeRecognition")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EmployeeRecognition, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]

        public async Task<BaseResponse> CreateEmployeeRecognition(int orgId, [FromBody] CreateEmployeeRecognitionRequestDto request)
        {
            var employeeRecognitionBll = new EmployeeRecognitionBll(_connectionString, CurrentUserDetails);
            return await employeeRecognitionBll.CreateEmployeeRecognition(orgId, request);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/EmployeeRecognition")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EmployeeRecognition, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]

        public async Task<BaseResponse> GetEmployeeRecognitions(int orgId)
        {
            var employeeRecognitionBll = new EmployeeRecognitionBll(_connectionString, CurrentUserDetails);
            return await employeeRecognitionBll.GetEmployeeRecognitions(orgId);
        }

        /// <summary>
        /// Update sends the whole DTO in the body, while the organisation still comes from the
        /// route.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/EmployeeRecognition")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EmployeeRecognition, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]

        public async Task<BaseResponse> UpdateEmployeeRecognition(int orgId, [FromBody] UpdateEmployeeRecognitionRequestDto request)
        {
            var employeeRecognitionBll = new EmployeeRecognitionBll(_connectionString, CurrentUserDetails);
            return await employeeRecognitionBll.UpdateEmployeeRecognition(orgId, request);
        }

        /// <summary>
        /// Uses its own EmployeeRecognitionFileUpload route and takes no bound body; UploadFiles
        /// reads the files from the raw request.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/EmployeeRecognitionFileUpload")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EmployeeRecognition, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadRecognitionFiles(int orgId)
        {
             var employeeRecognitionBll = new EmployeeRecognitionBll(_connectionString, CurrentUserDetails);

             // Takes the ASP.NET HttpRequest from HttpContext.Current rather than Web API's
             // request message, so the upload relies on System.Web hosting. Outside it,
             // HttpContext.Current is null and this line throws.
             HttpRequest httpRequest = System.Web.HttpContext.Current.Request;

              return await employeeRecognitionBll.UploadFiles(orgId, httpRequest);

        }

    }
}
