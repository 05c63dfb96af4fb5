/*
 * Serves the HTTP routes of one organisation's health module: health types, health requests,
 * status and illness dropdowns, file upload, export, deletion, and history and comment lookups.
 * Each action builds its own HealthBLL from the "CONNECTION_STRING" setting and
 * CurrentUserDetails, awaits one BLL method and returns that BaseResponse unchanged, so checks on
 * the data and storage happen in HealthBLL, not here. The attributes on each action run before its
 * body and name token validation, a Health permission level and the orgId route value to scope the
 * caller. No fields are kept, so nothing is shared between requests.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no state of its own; every action depends only on its route values, its request body
    /// and the current user handed to HealthBLL.
    /// </summary>
    public class HealthController : BaseController
    {
        /// <summary>
        /// Has no dependencies to inject, because each action creates the HealthBLL it needs.
        /// </summary>
        public HealthController() { }

        /// <summary>
        /// Both orgId from the route and the body DTO go to the BLL. The attributes ask for Create
        /// level 2 on Health and scope the caller to orgId.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Create = 2)]
        [Route("Organisations/{orgId}/Health/Type"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHealthType(int orgId, [FromBody] CreateHealthTypeRequestDTO request)
        {
            // Builds a new BLL per call with the caller's details, so whatever HealthBLL does for
            // the current user applies only to this request.
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.CreateHealthType(orgId, request);
        }

        /// <summary>
        /// Shares its route template with GetHealthTypeById; PUT and GET keep the two actions
        /// apart.
        /// </summary>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Create = 2)]
        [Route("Organisations/{orgId}/Health/Type/{healthTypeId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHealthType(int orgId, int healthTypeId, [FromBody] UpdateHealthTypeRequestDTO request)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.UpdateHealthType(orgId, healthTypeId, request);
        }

        /// <summary>
        /// Needs Read level 2, not Create, because it only fetches one health type by id within
        /// orgId.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/Type/{healthTypeId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthTypeById(int orgId, int healthTypeId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetHealthTypeById(orgId, healthTypeId);
        }

        /// <summary>
        /// Uses POST for a read so the filter can travel in the body. Web API binds a complex
        /// parameter such as HealthTypeFilterDTO from the body by default, even without [FromBody].
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/HealthTypes"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllHealthTypes(int orgId, HealthTypeFilterDTO filter)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetAllHealthTypes(orgId, filter);
        }

        /// <summary>
        /// Carries no MimetoAuthorise, so only the token check and organisation scoping apply. The
        /// filter comes from the query string through [FromUri].
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Health/Type/DropDown"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthTypesDropdownByOrgId(int orgId, [FromUri] HealthTypeDropdownFilter filter)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetHealthTypesDropdownByOrgId(orgId, filter);
        }

        /// <summary>
        /// Adds checkSite: true to the token check. The route orgId is used by
        /// UserOrganisationAccess but is not passed to CreateHealthRequestAsync, which receives
        /// only the request DTO.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, checkSite: true)]
        [Route("Organisations/{orgId}/Health/Request"), MimetoAuthorise(ModuleName = "Health", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHealthRequest(int orgId, [FromBody] CreateHealthRequestDTO request)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.CreateHealthRequestAsync(request);
        }

        /// <summary>
        /// Like CreateHealthRequest, it needs Create level 2 and checkSite: true. Here orgId and
        /// healthId from the route both go to the BLL along with the body.
        /// </summary>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, checkSite: true)]
        [MimetoAuthorise(ModuleName = "Health", Create = 2)]
        [Route("Organisations/{orgId}/Health/Request/{healthId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHealthRequest(int orgId, int healthId, [FromBody] UpdateHealthRequestDTO request)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.UpdateHealthRequest(orgId, healthId, request);
        }

        /// <summary>
        /// Fetches a single health request by healthId within orgId; the route differs from
        /// UpdateHealthRequest only by verb.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/Request/{healthId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthRequestById(int orgId, int healthId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetHealthRequestById(orgId, healthId);
        }

        /// <summary>
        /// Listing uses POST so the filter DTO can be sent in the body; paging or filtering rules
        /// live in GetHealthRequestsAsync.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/List"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthRequests(int orgId, [FromBody] HealthFilterDTO filters)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetHealthRequestsAsync(orgId, filters);
        }

        /// <summary>
        /// Returns the status choices for this organisation's health requests, gated at Read level
        /// 2.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/Dropdown/Statuses"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthOrganisationStatuses(int orgId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetHealthOrganisationStatuses(orgId);
        }

        /// <summary>
        /// Takes no body parameter, because the upload is read from the raw request rather than
        /// bound by the model binder.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, checkSite: true), MimetoAuthorise(ModuleName = "Health", Create = 2)]
        [Route("Organisations/{orgId}/HealthFileUpload"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadHealthFiles(int orgId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Reads HttpContext.Current.Request before any await in this method, while the request
            // context is still current, and passes it whole so the BLL can read the posted form
            // and files.
            return await objBLL.UploadFiles(orgId, HttpContext.Current.Request);
        }

        /// <summary>
        /// Like the health type dropdown, this needs only the token check and organisation scoping,
        /// with no module permission level.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Health/Illness/DropDown"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthIllnessDropdown(int orgId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.GetHealthIllnessDropdown(orgId);
        }

        /// <summary>
        /// Requires Create level 2 rather than Read even though it returns data, and also checks
        /// the site. The filter comes from the body.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, checkSite: true), MimetoAuthorise(ModuleName = "Health", Create = 2)]
        [Route("Organisations/{orgId}/Health/Export"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportHealthList(int orgId, [FromBody] HealthExportFilter filters)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.ExportHealthList(orgId, filters);
        }

        /// <summary>
        /// Deleting a health type is gated at Update level 2, not a separate delete permission. The
        /// route segment is HealthTypes, not the Type used by the other health type routes.
        /// </summary>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION, checkSite: true), MimetoAuthorise(ModuleName = "Health", Update = 2)]
        [Route("Organisations/{orgId}/Health/HealthTypes/{healthTypeId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteHealthType(int orgId, int healthTypeId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.DeleteHealthTypeAsync(orgId, healthTypeId);
        }

        /// <summary>
        /// The route Health/{healthId} has no int constraint, yet it does not clash with GET
        /// Health/CanCreate or POST Health/List because only DELETE maps to this action.
        /// </summary>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION, checkSite: true), MimetoAuthorise(ModuleName = "Health", Update = 2)]
        [Route("Organisations/{orgId}/Health/{healthId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteHealthById(int orgId, int healthId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await objBLL.DeleteHealthByIdAsync(orgId, healthId);
        }

        /// <summary>
        /// Returns whether the current user may create a health record in orgId; only the token
        /// check and organisation scoping apply, with no MimetoAuthorise.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Health/CanCreate"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CanCreateHealthRecord(int orgId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.CanCreateHealthRecord(orgId);
        }

        /// <summary>
        /// Returns the change history of one health request, as built by
        /// GetHealthRequestHistoryAsync.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/{healthId}/History"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthRequesHistorytById(int orgId, int healthId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetHealthRequestHistoryAsync(orgId, healthId);
        }

        /// <summary>
        /// The route says HealthRecordType and the id is a health type id, but the lookup is for
        /// comments on that type.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/HealthRecordType/{healthTypeId}/Comments"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthTypeHistory(int orgId, int healthTypeId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Always passes HealthCommentEntityType.Health as the entity type, so the BLL reads
            // health-type comments with healthTypeId as the entity id.
            return await objBLL.GetHealthTypeHistory(orgId, healthTypeId, HealthCommentEntityType.Health);
        }

        /// <summary>
        /// Comments for a single health request are read through a different BLL method than the
        /// request's change history at Health/{healthId}/History.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), MimetoAuthorise(ModuleName = "Health", Read = 2)]
        [Route("Organisations/{orgId}/Health/{healthId}/Comments"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Health, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthRequestHistoryCommentsById(int orgId, int healthId)
        {
            HealthBLL objBLL = new HealthBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objBLL.GetHealthRequestHistoryCommentsAsync(orgId, healthId);
        }
    }
}
