/*
 * Exposes add, search and update endpoints for an organisation's report templates. Each one
 * forwards the route values and body unchanged to a new JsReportTemplatesBll built from the
 * connection string and CurrentUserDetails, and returns its BaseResponse as-is. The constructor
 * reads the connection string once per controller instance, and every action shares it.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.JsReportTemplates;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class JsReportTemplatesController : BaseController
    {
        readonly string _connectionString;
        public JsReportTemplatesController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/JsReportTemplates")]
        public async Task<BaseResponse> AddTemplateAsync(int orgId, [FromBody] AddJsReportTemplateRequestDto request)
        {
            var bll = new JsReportTemplatesBll(_connectionString, CurrentUserDetails);
            return await bll.AddTemplateAsync(orgId, request);
        }

        /// <summary>
        /// Search uses POST so the filter DTO can travel in the body. These actions carry only the
        /// token attribute, with none of the module or organisation access attributes used on
        /// ProjectsController.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/JsReportTemplates/Search")]
        public async Task<BaseResponse> GetTemplatesAsync(int orgId, [FromBody] GetJsReportTemplatesFilterDto filter)
        {
            var bll = new JsReportTemplatesBll(_connectionString, CurrentUserDetails);
            return await bll.GetTemplatesAsync(orgId, filter);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/JsReportTemplates/{id}")]
        public async Task<BaseResponse> UpdateTemplateAsync(int orgId, int id, [FromBody] UpdateJsReportTemplateRequestDto request)
        {
            var bll = new JsReportTemplatesBll(_connectionString, CurrentUserDetails);
            return await bll.UpdateTemplateAsync(orgId, id, request);
        }
    }
}
