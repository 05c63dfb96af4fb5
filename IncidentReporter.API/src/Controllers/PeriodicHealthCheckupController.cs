/*
 * Exposes the periodic health checkup module over HTTP, always scoped to an organisation id taken
 * from the route: checkup records, checkup setups, a per-user history, deletes, several exports
 * and one internal bulk export. Every action follows the same path. Its attributes declare token
 * validation and, on all but the internal route, a module permission level and an
 * organisation-access check on orgId. The action then builds a fresh PeriodicHealthCheckupBll from
 * the configured connection string and the current user, awaits one business-layer call and
 * returns that BaseResponse unchanged. No state is shared between actions, so calls need no
 * particular order.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.BLL;
using System.Net.Http.Formatting;
using IncidentReporter.API.Models;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Takes CurrentUserDetails from BaseController and adds no fields of its own, so all
    /// per-request work lives in the business object each action creates.
    /// </summary>
    public class PeriodicHealthCheckupController : BaseController
    {
        /// <summary>
        /// Parameterless and empty, so Web API's default activator can build the controller per
        /// request; the actions create everything they need themselves.
        /// </summary>
        public PeriodicHealthCheckupController()
        {
        }

        #region Periodic Health Checkup CRUD APIs

        /// <summary>
        /// Create Periodic Health Checkup
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="request">Periodic Health Checkup Request Dto</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Create = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePeriodicHealthCheckup(int orgId, [FromBody] CreatePeriodicHealthCheckupRequestDto request)
        {
            // A new business object per call, bound to the connection string under the key
            // CONNECTION_STRING and to the caller's details, so no user context is carried between
            // requests; every action below repeats this construction, so changing the key means
            // changing it in each one.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The controller makes no null check, so a missing or unreadable JSON body reaches the
            // business layer as a null request alongside the route orgId.
            return await periodicHealthCheckupBll.CreatePeriodicHealthCheckup(orgId, request);
        }

        /// <summary>
        /// Update Periodic Health Checkup
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="checkupId">Periodic Health Checkup Id</param>
        /// <param name="request">Periodic Health Checkup Request Dto</param>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Update = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup/{checkupId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePeriodicHealthCheckup(int orgId, int checkupId, [FromBody] UpdatePeriodicHealthCheckupRequestDto request)
        {
            // The attribute above declares Update at level 2, so this route is gated by the update
            // permission rather than the create one.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // checkupId comes from the route, not the body, so the business layer receives the
            // target id separately from the update DTO.
            return await periodicHealthCheckupBll.UpdatePeriodicHealthCheckup(orgId, checkupId, request);
        }

        /// <summary>
        /// Get Periodic Health Checkup by Id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="checkupId">Periodic Health Checkup Id</param>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup/{checkupId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPeriodicHealthCheckupById(int orgId, int checkupId)
        {
            // This GET shares its route template with the PUT and DELETE actions for the same
            // checkup; only the HTTP verb selects which action runs.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Whatever outcome the business layer places in BaseResponse, including not-found or
            // error results, is returned without translation.
            return await periodicHealthCheckupBll.GetPeriodicHealthCheckupById(orgId, checkupId);
        }

        /// <summary>
        /// Get All Periodic Health Checkups by org
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="filter">Periodic Health Checkup Filter Dto</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup/List")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllPeriodicHealthCheckups(int orgId, [FromBody] PeriodicHealthCheckupFilterDto filter)
        {
            // The listing uses POST so the filter DTO can travel in the request body; as a POST it
            // never collides with the GET on the {checkupId} template.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Any paging, sorting or search is applied by the business layer from the filter. The
            // controller passes the filter through untouched, so a null body arrives there as
            // null.
            return await periodicHealthCheckupBll.GetAllPeriodicHealthCheckups(orgId, filter);
        }

        #endregion

        #region Health Checkup Setup CRUD APIs

        /// <summary>
        /// Create Health Checkup Setup
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="request">Health Checkup Setup Request Dto</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Create = 2)]
        [Route("Organisations/{orgId}/HealthCheckupSetup")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHealthCheckupSetup(int orgId, [FromBody] HealthCheckupSetupRequestDto request)
        {
            // Setups use the same module name and permission levels as checkups, so a caller
            // allowed to create checkups may also create setups.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Create and update of a setup share the single HealthCheckupSetupRequestDto type;
            // only the setupId in the update route tells the two apart.
            return await periodicHealthCheckupBll.CreateHealthCheckupSetup(orgId, request);
        }

        /// <summary>
        /// Update Health Checkup Setup
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="setupId">Health Checkup Setup Id</param>
        /// <param name="request">Health Checkup Setup Request Dto</param>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Update = 2)]
        [Route("Organisations/{orgId}/HealthCheckupSetup/{setupId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHealthCheckupSetup(int orgId, int setupId, [FromBody] HealthCheckupSetupRequestDto request)
        {
            // Gated by the Update level, like the checkup update route.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // setupId is taken from the route and passed beside the body, mirroring the checkup
            // update.
            return await periodicHealthCheckupBll.UpdateHealthCheckupSetup(orgId, setupId, request);
        }

        /// <summary>
        /// Get Health Checkup Setup by Id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="setupId">Health Checkup Setup Id</param>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/HealthCheckupSetup/{setupId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthCheckupSetupById(int orgId, int setupId)
        {
            // Read at level 2 gates this lookup; its template is shared with the setup update and
            // delete routes and is told apart by verb.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The business layer decides what a missing or foreign setupId returns.
            return await periodicHealthCheckupBll.GetHealthCheckupSetupById(orgId, setupId);
        }

        /// <summary>
        /// Get All Health Checkup Setups by org
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="filter">Health Checkup Setup Filter Dto</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/HealthCheckupSetup/List")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllHealthCheckupSetups(int orgId, [FromBody] HealthCheckupSetupFilterDto filter)
        {
            // POST with the literal List segment, for the same body-filter reason as the checkup
            // listing.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Filtering is done entirely in the business layer from HealthCheckupSetupFilterDto.
            return await periodicHealthCheckupBll.GetAllHealthCheckupSetups(orgId, filter);
        }

        #endregion

        #region Periodic Health Checkup History API

        /// <summary>
        /// Get All Periodic Health Checkup details by user id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="userId">User Id</param>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/PeriodicHealth/UserDetails/{userId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPeriodicHealthUserDetailsById(int orgId, int userId)
        {
            // The route uses the PeriodicHealth/UserDetails prefix instead of the
            // PeriodicHealthCheckup prefix and keys the lookup by a user id rather than a checkup
            // id.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The access attribute declares only the orgId route value, so userId reaches the
            // business layer with no check declared in this controller.
            return await periodicHealthCheckupBll.GetPeriodicHealthUserDetailsById(orgId, userId);
        }

        #endregion

        #region Additional APIs

        /// <summary>
        /// Delete Periodic Health Checkup
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="checkupId">Periodic Health Checkup Id</param>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Update = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup/{checkupId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeletePeriodicHealthCheckup(int orgId, int checkupId)
        {
            // Deleting a checkup declares the Update permission level instead of a separate one,
            // so it is open to the same callers who may edit.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Shares its route template with the GET and PUT on a checkup; the DELETE verb selects
            // this action.
            return await periodicHealthCheckupBll.DeletePeriodicHealthCheckup(orgId, checkupId);
        }

        /// <summary>
        /// Delete Health Checkup Setup
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="setupId">Health Checkup Setup Id</param>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Update = 2)]
        [Route("Organisations/{orgId}/HealthCheckupSetup/{setupId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteHealthCheckupSetup(int orgId, int setupId)
        {
            // Uses the same Update level as the checkup delete.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Any handling of checkups that still use this setup is left to the business layer.
            return await periodicHealthCheckupBll.DeleteHealthCheckupSetup(orgId, setupId);
        }

        /// <summary>
        /// Export PMC list
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="filter">Listing filters</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPeriodicHealthCheckup(int orgId, [FromBody] PeriodicHealthCheckupFilterDto filter)
        {
            // Reuses PeriodicHealthCheckupFilterDto from the listing endpoint, so the same filter
            // body chooses which checkups are exported.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The exported result comes back inside BaseResponse like every other action; no file
            // or stream is written here.
            return await periodicHealthCheckupBll.ExportPeriodicHealthCheckup(orgId, filter);
        }

        /// <summary>
        /// Export PMC Details list
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="filter">Listing filters</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/PeriodicHealthCheckup/Details/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPeriodicHealthCheckupDetails(int orgId, [FromBody] PeriodicHealthCheckupFilterDto filter)
        {
            // The Details/Export route takes the same filter type as the summary export but calls
            // a separate business method.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // How detail rows differ from the summary export is decided inside the business layer.
            return await periodicHealthCheckupBll.ExportPeriodicHealthCheckupDetails(orgId, filter);
        }

        /// <summary>
        /// Export PMC Details list
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="userId">user Id</param>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [System.Web.Http.Route("Organisations/{orgId}/PeriodicHealthCheckup/{userId}/DetailsExport")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPeriodicHealthCheckupDetailsByUserId(int orgId, int userId)
        {
            // The only action whose Authorise attribute passes true as its second argument instead
            // of false. It takes the user id from the route with GET rather than a filter body.
            // Its Route attribute is written fully qualified but is the same System.Web.Http
            // attribute used on the other actions.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // userId goes to the business layer unchecked here; only orgId is named in the access
            // attribute.
            return await periodicHealthCheckupBll.ExportPeriodicHealthCheckupDetailsByUserId(orgId, userId);
        }

        /// <summary>
        /// Get Periodic Health setup History List
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="setupId">Periodic Health Checkup setup Id</param>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Periodic Health Checkup", Read = 2)]
        [Route("Organisations/{orgId}/HealthCheckupSetup/{setupId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PeriodicHealthCheckup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPeriodicHealthSetupHistory(int orgId, int setupId)
        {
            // The setup history route appends History to the setup template, so it does not clash
            // with the plain setup GET.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The history call is general over entity type; this action fixes it to
            // HealthCheckupEntityType.HealthCheckupSetup, so setupId is read as a setup id.
            return await periodicHealthCheckupBll.GetHealthCheckupSetupHistory(orgId, setupId, HealthCheckupEntityType.HealthCheckupSetup);
        }
        #endregion

        #region Internal Api For Consumer

        /// <summary>
        /// Export PMC Bulk Multi Sheet Internal Api
        /// </summary>
        /// <param name="orgId">orgId</param>
        /// <param name="filter">filter</param>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Internal/Organisations/{orgId}/BulkExport/Pmc/MultiSheet")]
        public async Task<BaseResponse> ExportPmcBulkMultiSheetAsync(int orgId, [FromBody] PeriodicHealthCheckupFilterDto filter)
        {
            // Sits under the Internal/ route prefix and carries only the token-validation
            // attribute. Neither the module-permission check nor the organisation-access check
            // used on the public routes is declared here.
            PeriodicHealthCheckupBll periodicHealthCheckupBll = new PeriodicHealthCheckupBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The whole filter DTO goes to the bulk multi-sheet export, and its BaseResponse is
            // returned as is.
            return await periodicHealthCheckupBll.ExportPmcBulkMultiSheetAsync(orgId, filter);
        }

        #endregion
    }
}
