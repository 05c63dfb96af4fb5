/*
 * Exposes create, update, read, delete, list and export endpoints for FIR records under
 * Organisations/{orgId}/Fir. Each action builds a new FirBll from the connection string read in
 * the constructor and the current user's details, passes the route and body values straight
 * through, and returns its BaseResponse unchanged. Every action carries the same three gates:
 * token validation, a FIR module permission with one level set to 2, and an organisation access
 * check keyed on the orgId route value. Delete is gated on the Update level, since there is no
 * separate delete level.
 */
using AutoMapper;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Fir;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class FirController : BaseController
    {
        /// <summary>
        /// Filled once in the constructor and handed to every FirBll the actions create.
        /// </summary>
        private readonly string _connectionString;
        public FirController()
        {
            // Web API builds a controller per request, so this lookup runs once per request and
            // all actions in that request share the value.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// orgId comes from the route and is the same value the organisation access attribute
        /// checks, so the BLL works on the organisation that was verified.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir")]
        [MimetoAuthorise(ModuleName = "FIR", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateFirAsync(int orgId, [FromBody] CreateFirRequestDto request)
        {
            // CurrentUserDetails is inherited from BaseController; the BLL is not cached, so no
            // state carries over between requests.
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.CreateFirAsync(orgId, request);
        }

        /// <summary>
        /// The record id comes from the route as firId and is passed separately from the body DTO.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir/{firId}")]
        [MimetoAuthorise(ModuleName = "FIR", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateFirByIdAsync(int orgId, int firId, [FromBody] UpdateFirRequestDto request)
        {
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.UpdateFirByIdAsync(orgId, firId, request);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir/{firId}")]
        [MimetoAuthorise(ModuleName = "FIR", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetFirByIdAsync(int orgId, int firId)
        {
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.GetFirByIdAsync(orgId, firId);
        }

        /// <summary>
        /// Uses the Update permission level rather than a delete level, so any user who can edit
        /// FIRs can also remove them.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir/{firId}")]
        [MimetoAuthorise(ModuleName = "FIR", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteFirByIdAsync(int orgId, int firId)
        {
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.DeleteFirByIdAsync(orgId, firId);
        }

        /// <summary>
        /// POST rather than GET so the filter travels in the JSON body. The literal All has the
        /// same shape as the {firId} routes, but it is only registered for POST, a verb those
        /// routes do not use.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir/All")]
        [MimetoAuthorise(ModuleName = "FIR", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetFirsAsync(int orgId, [FromBody] FirListFilter filter)
        {
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.GetFirsAsync(orgId, filter);
        }

        /// <summary>
        /// Takes the same FirListFilter as the list endpoint, so any filter that lists records can
        /// also export them.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir/Export")]
        [MimetoAuthorise(ModuleName = "FIR", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportFirsAsync(int orgId, [FromBody] FirListFilter filter)
        {
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.ExportFirsAsync(orgId, filter);
        }

        /// <summary>
        /// Exports a single record. The extra /Export segment keeps this GET apart from the plain
        /// GET on {firId}.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Fir/{firId}/Export")]
        [MimetoAuthorise(ModuleName = "FIR", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Fir, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportFirPDFAsync(int orgId, int firId)
        {
            FirBll _bllFir = new FirBll(_connectionString, CurrentUserDetails);
            return await _bllFir.ExportFirPDFAsync(orgId, firId);
        }
    }
}
