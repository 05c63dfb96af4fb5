/*
 * Exposes HTTP endpoints that create, update, read, list and delete R11 records belonging to an
 * organisation, all routed under Organisations/{orgId}. Every action builds a fresh R11Bll from
 * the stored connection string and the caller's CurrentUserDetails, then awaits and returns that
 * object's BaseResponse unchanged. Before an action runs, its attributes validate the token, check
 * the R11 module permission named on it, and check the caller's access to the orgId taken from the
 * route.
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
using System.Threading.Tasks;

namespace IncidentReporter.API.Controllers
{
    public class R11Controller : BaseController
    {
        #region private variables
        /// <summary>
        /// Set once per controller instance in the constructor and passed to each R11Bll the
        /// actions create.
        /// </summary>
        private readonly string _connectionString;
        #endregion

        #region Constructor
        public R11Controller()
        {
            // Looked up through AppConfig.Conn under the CONNECTION_STRING key; all five actions
            // depend on this value.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }
        #endregion

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R11")]
        [MimetoAuthorise(ModuleName = "R11", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R11, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR11Async(int orgId, [FromBody] CreateR11RequestDto request)
        {
            // The new BLL pairs the connection string with the current user's details for this one
            // request and is not shared between actions.
            var r11BLL = new R11Bll(_connectionString, CurrentUserDetails);
            return await r11BLL.CreateR11Async(orgId, request);
        }

        /// <summary>
        /// Shares its route with the GET and DELETE actions and is told apart from them by verb;
        /// its MimetoAuthorise check asks for the Create level, as creation does.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R11/{r11Id}")]
        [MimetoAuthorise(ModuleName = "R11", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R11, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR11Async(int orgId, int r11Id, [FromBody] UpdateR11RequestDto request)
        {
            var r11BLL = new R11Bll(_connectionString, CurrentUserDetails);
            return await r11BLL.UpdateR11Async(orgId, r11Id, request);
        }


        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R11/{r11Id}")]
        [MimetoAuthorise(ModuleName = "R11", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R11, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR11DetailsById(int orgId, int r11Id)
        {
            var r11BLL = new R11Bll(_connectionString, CurrentUserDetails);
            return await r11BLL.GetR11DetailsByIdAsync(orgId, r11Id);
        }


        /// <summary>
        /// POST carries the R11FilterParamDto in the request body; the fixed segment All sits
        /// beside the {r11Id} routes, which answer only GET, PUT and DELETE.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R11/All")]
        [MimetoAuthorise(ModuleName = "R11", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R11, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllR11(int orgId, [FromBody] R11FilterParamDto filter)
        {
            var r11BLL = new R11Bll(_connectionString, CurrentUserDetails);
            return await r11BLL.GetAllR11(orgId, filter);
        }

        /// <summary>
        /// Deletion is checked against the R11 module's Update permission level in MimetoAuthorise.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R11/{r11Id}")]
        [MimetoAuthorise(ModuleName = "R11", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R11, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR11Async(int orgId, int r11Id)
        {
            var r11BLL = new R11Bll(_connectionString, CurrentUserDetails);
            return await r11BLL.DeleteR11Async(orgId, r11Id);
        }

    }
}
