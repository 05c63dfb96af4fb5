using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Every action is a thin pass-through: it builds a new InvestigationsBll per request and
    /// returns its BaseResponse unchanged, so validation and error shaping live in the business
    /// layer.
    /// </summary>
    public class InvestigationsController : BaseController
    {
        /// <summary>
        /// Read once per controller instance, and Web API creates a controller per request, so a
        /// changed setting applies to the next request.
        /// </summary>
        private readonly string _connectionString;

        public InvestigationsController()
        {
            // The value comes from the "CONNECTION_STRING" key through AppConfig.Conn; every
            // InvestigationsBll built in this controller uses it.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create investigation
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="request">Create request object</param>
        /// <returns>BaseResponse Object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Investigations")]
        [MimetoAuthorise(ModuleName = "Investigations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateInvestigationAsync(int orgId, [FromBody] CreateInvestigationRequestDto request)
        {
            // CurrentUserDetails is passed in so the business layer acts as the caller. It is read
            // here, after the Authorise filter has run, rather than in the constructor.
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.CreateInvestigationAsync(orgId, request);
        }

        /// <summary>
        /// Update investigation by ID
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="investigationId">ID of the investigation to be updated</param>
        /// <param name="request">Update request object</param>
        /// <returns>BaseResponse Object</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Investigations/{investigationId}")]
        [MimetoAuthorise(ModuleName = "Investigations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateInvestigationByIdAsync(int orgId, int investigationId, [FromBody] UpdateInvestigationRequestDto request)
        {
            // orgId and investigationId both go to the business layer. The UserOrganisationAccess
            // attribute checks only orgId from the route, not investigationId.
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.UpdateInvestigationByIdAsync(orgId, investigationId, request);
        }

        /// <summary>
        /// Get investigation by ID
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="investigationId">ID of the investigation to be retrieved</param>
        /// <returns>BaseResponse Object</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Investigations/{investigationId}")]
        [MimetoAuthorise(ModuleName = "Investigations", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInvestigationByIdAsync(int orgId, int investigationId)
        {
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.GetInvestigationByIdAsync(orgId, investigationId);
        }

        /// <summary>
        /// Get All investigations by Filter
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="filter">Filter for searching investigations</param>
        /// <returns>BaseResponse Object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Investigations/All")]
        [MimetoAuthorise(ModuleName = "Investigations", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInvestigationsAsync(int orgId, [FromBody] InvestigationListFilter filter)
        {
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.GetInvestigationsAsync(orgId, filter);
        }

        /// <summary>
        /// Deletes an investigation
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="investigationId">ID of the investigation to be deleted</param>
        /// <response code="200">Success</response>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Investigations/{investigationId}")]
        [MimetoAuthorise(ModuleName = "Investigations", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteInvestigationAsync(int orgId, int investigationId)
        {
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.DeleteInvestigationAsync(orgId, investigationId);
        }

        /// <summary>
        /// Export investigations by Filter to Excel file
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="filter">Filter for investigations</param>
        /// <returns>BaseResponse Object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Investigations/Export")]
        [MimetoAuthorise(ModuleName = "Investigations", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInvestigationsAsync(int orgId, [FromBody] InvestigationListFilter filter)
        {
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.ExportInvestigationsAsync(orgId, filter);
        }

        /// <summary>
        /// Export investigation to PDF
        /// </summary>
        /// <param name="orgId">ID of the organisation</param>
        /// <param name="investigationId">ID of the investigation to be exported</param>
        /// <returns>BaseResponse Object</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Investigations", Read = 2)]
        [Route("Organisations/{orgId}/Investigations/{investigationId}/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Investigations, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInvestigationPDFAsync(int orgId, int investigationId)
        {
            var investigationsBll = new InvestigationsBll(_connectionString, CurrentUserDetails);
            return await investigationsBll.ExportInvestigationPDFAsync(orgId, investigationId);
        }
    }
}
