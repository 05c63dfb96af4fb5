/*
 * Exposes HTTP endpoints that create, update, read, list and delete R12 records for an
 * organisation, each nested under Organisations/{orgId}. Every action constructs a new R12Bll with
 * the configured connection string and CurrentUserDetails from BaseController, awaits the matching
 * BLL method, and returns its BaseResponse as is. Token validation, the R12 module permission
 * check and the organisation access check on orgId from the route all run through attributes
 * before the action body is reached.
 */
using IncidentReporter.API.BLL;
using System;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using Newtonsoft.Json;

using System.Web.Security;
using AngleSharp.Dom;
using Newtonsoft.Json.Converters;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models.DTOs.R11;
using IncidentReporter.DAL.Models.DTOs.R12;
using System.Threading.Tasks;

namespace IncidentReporter.API.Controllers
{
    public class R12Controller : BaseController
    {
        #region private variables
        /// <summary>
        /// Assigned once in the constructor and reused as the first argument of every R12Bll built
        /// by the actions below.
        /// </summary>
        private readonly string _connectionString;
        #endregion

        #region Constructor
        public R12Controller()
        {
            // Read from configuration via AppConfig.Conn with the CONNECTION_STRING key, so all
            // five endpoints use the same database setting.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }
        #endregion

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R12")]
        [MimetoAuthorise(ModuleName = "R12", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R12, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR12Async(int orgId, [FromBody] CreateR12RequestDto request)
        {
            // One BLL instance per call, carrying the current user's details alongside the
            // connection string.
            var r12BLL = new R12Bll(_connectionString, CurrentUserDetails);
            return await r12BLL.CreateR12Async(orgId, request);
        }

        /// <summary>
        /// PUT, GET and DELETE share the route R12/{r12Id} and are separated only by HTTP verb;
        /// this update action's MimetoAuthorise check uses the Create level.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R12/{r12Id}")]
        [MimetoAuthorise(ModuleName = "R12", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R12, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR12Async(int orgId, int r12Id, [FromBody] UpdateR12RequestDto request)
        {
            var r12BLL = new R12Bll(_connectionString, CurrentUserDetails);
            return await r12BLL.UpdateR12Async(orgId, r12Id, request);
        }


        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R12/{r12Id}")]
        [MimetoAuthorise(ModuleName = "R12", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R12, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR12DetailsById(int orgId, int r12Id)
        {
            var r12BLL = new R12Bll(_connectionString, CurrentUserDetails);
            return await r12BLL.GetR12DetailsByIdAsync(orgId, r12Id);
        }


        /// <summary>
        /// Listing is a POST so the R12FilterParamDto filter can be sent as the request body; the
        /// fixed segment All does not overlap the {r12Id} routes, since those answer other verbs.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R12/All")]
        [MimetoAuthorise(ModuleName = "R12", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R12, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllR12(int orgId, [FromBody] R12FilterParamDto filter)
        {
            var r12BLL = new R12Bll(_connectionString, CurrentUserDetails);
            return await r12BLL.GetAllR12(orgId, filter);
        }

        /// <summary>
        /// Removal is gated by the R12 module's Update permission level in MimetoAuthorise.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R12/{r12Id}")]
        [MimetoAuthorise(ModuleName = "R12", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R12, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR12Async(int orgId, int r12Id)
        {
            var r12BLL = new R12Bll(_connectionString, CurrentUserDetails);
            return await r12BLL.DeleteR12Async(orgId, r12Id);
        }

    }
}
