/*
 * Routes create, read, update, delete, publish and lookup requests for categories scoped to one
 * organisation and one module, all under Organisations/{orgId}/Modules/{moduleId}/Categories. Each
 * action builds a new CategoryConfigurationsBll with the connection string and the caller's
 * CurrentUserDetails, passes orgId and moduleId from the route plus any body or id, and returns
 * the BaseResponse as is. The UserOrganisationAccess attribute reads orgId from the route and,
 * unlike the audit controller's, names no module.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.CategoryConfigurations;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Manages per-module record categories; these actions check the token and organisation access
    /// but carry no MimetoAuthorise module permission.
    /// </summary>
    public class CategoryConfigurationsController : BaseController
    {
        /// <summary>
        /// Read once per controller instance from the CONNECTION_STRING setting; each action hands
        /// it to a fresh CategoryConfigurationsBll.
        /// </summary>
        private readonly string _connectionString;

        public CategoryConfigurationsController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// moduleId is taken only from the route and is not checked in this controller, so the
        /// category is created under whatever module id the URL names.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories")]
        public async Task<BaseResponse> CreateCategoryConfigurationAsync(int orgId, int moduleId, [FromBody] CreateCategoryConfigurationRequestDto request)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.CreateCategoryConfigurationAsync(orgId, moduleId, request);
        }

        /// <summary>
        /// PUT, GET and DELETE on Categories/{categoryId} share one route template and differ only
        /// by HTTP verb.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}")]
        public async Task<BaseResponse> UpdateCategoryConfigurationAsync(int orgId, int moduleId, int categoryId, [FromBody] UpdateCategoryConfigurationRequestDto request)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.UpdateCategoryConfigurationAsync(orgId, moduleId, categoryId, request);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}")]
        public async Task<BaseResponse> GetCategoryConfigurationByIdAsync(int orgId, int moduleId, int categoryId)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId);
        }

        /// <summary>
        /// Only the CategoryIds list is forwarded; the null-conditional read means an absent body
        /// passes null to the business layer rather than throwing here.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/RecordIds")]
        public async Task<BaseResponse> GetRecordIdsByCategoryAsync(int orgId, int moduleId, [FromBody] GetRecordIdsByCategoryRequestDto request)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.GetRecordIdsByCategoryAsync(orgId, moduleId, request?.CategoryIds);
        }

        /// <summary>
        /// Listing is a POST so the filter object travels in the body; the literal All and
        /// RecordIds segments are POST routes and so never meet the GET, PUT and DELETE
        /// {categoryId} routes.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/All")]
        public async Task<BaseResponse> GetCategoryConfigurationsAsync(int orgId, int moduleId, [FromBody] CategoryConfigurationFilterParamsDto filter)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.GetCategoryConfigurationsAsync(orgId, moduleId, filter);
        }

        /// <summary>
        /// This GET shares its verb with GET Categories/{categoryId}; Web API attribute routing
        /// ranks the literal Dropdown segment ahead of a parameter segment, so a request for
        /// Dropdown is matched here.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/Dropdown")]
        public async Task<BaseResponse> GetCategoryConfigurationsDropdownAsync(int orgId, int moduleId)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.GetCategoryConfigurationsDropdownAsync(orgId, moduleId);
        }

        /// <summary>
        /// Needs no body; the category is identified by categoryId together with the route's orgId
        /// and moduleId.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}")]
        public async Task<BaseResponse> DeleteCategoryConfigurationAsync(int orgId, int moduleId, int categoryId)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            return await bll.DeleteCategoryConfigurationAsync(orgId, moduleId, categoryId);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}/Publish")]
        public async Task<BaseResponse> PublishCategoryConfigurationAsync(int orgId, int moduleId, int categoryId, [FromBody] PublishCategoryConfigurationRequestDto request)
        {
            var bll = new CategoryConfigurationsBll(_connectionString, CurrentUserDetails);
            // Only the IsPublished flag is forwarded, and request is read without a null check, so
            // callers must send a body, for example one setting IsPublished to true to publish.
            return await bll.PublishCategoryConfigurationAsync(orgId, moduleId, categoryId, request.IsPublished);
        }
    }
}
