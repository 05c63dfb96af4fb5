/*
 * Exposes HTTP endpoints for LOTO device records within one organisation: create, update, fetch
 * one, list by filter, export a filtered list, export one record, and delete. Every action first
 * passes three attribute checks: token validation, a module privilege check, and an organisation
 * access check on the orgId route value. It then builds a fresh LotoDevicesBll from the configured
 * connection string and the current user's details, awaits the matching call, and returns that
 * BaseResponse unchanged. Apart from the connection string read at construction, the actions share
 * no state.
 */
using System;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Net.Http;
using System.Threading.Tasks;
using OfficeOpenXml;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models.DTOs.LotoDevices;
using IncidentReporter.API.BLL;
using AutoMapper;
using IncidentReporter.DAL.Models.DTOs;

namespace IncidentReporter.API.Controllers
{
    public class LotoDevicesController : BaseController
    {
        /// <summary>
        /// Set once per controller instance and passed to every LotoDevicesBll the actions create.
        /// </summary>
        private readonly string _connectionString;
        public LotoDevicesController()
        {
            // The value AppConfig.Conn returns for this key is stored without any check and handed
            // on as is.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// UserOrganisationAccess is told to read orgId from the route, so the organisation check
        /// uses the URL value, not anything in the request body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LotoDevices")]
        public async Task<BaseResponse> CreateLotoDevicesAsync(int orgId, [FromBody] CreateLotoDevicesRequestDto request)
        {
            // A new BLL is built on each call with the caller's CurrentUserDetails, so no BLL
            // instance or user context is reused across requests.
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).CreateLotoDevicesAsync(orgId, request);
            return outcome;
        }

        /// <summary>
        /// Update is gated on the module's Create privilege, the same as create, while delete is
        /// the action gated on Update.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LotoDevices/{lotoDevicesId}")]
        public async Task<BaseResponse> UpdateLotoDevicesAsync(int orgId, int lotoDevicesId, [FromBody] UpdateLotoDevicesRequestDto request)
        {
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).UpdateLotoDevicesAsync(orgId, lotoDevicesId, request);
            return outcome;
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoDevices/{lotoDevicesId}")]
        public async Task<BaseResponse> GetLotoDevicesDetailsById(int orgId, int lotoDevicesId)
        {
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).GetLotoDevicesDetailsByIdAsync(orgId, lotoDevicesId);
            return outcome;
        }

        /// <summary>
        /// sectionId is not in the route template, so Web API binds it from the query string; when
        /// it is omitted it stays null and is passed on as null.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoDevices/{lotoDevicesId}/Export")]
        public async Task<BaseResponse> ExportLotoDevicesPDFAsync(int orgId, int lotoDevicesId, int? sectionId = null)
        {
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).ExportLotoDevicesPDFAsync(orgId, lotoDevicesId, sectionId);
            return outcome;
        }

        /// <summary>
        /// Listing is a POST so the filter DTO can travel in the body. The literal segment All sits
        /// where {lotoDevicesId} appears in other routes, but those routes use GET, PUT or DELETE.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoDevices/All")]
        public async Task<BaseResponse> GetAllLotoDevices(int orgId, [FromBody] LotoDevicesFilterParamDto filter)
        {
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).GetAllLotoDevices(orgId, filter);
            return outcome;
        }

        /// <summary>
        /// Takes the same filter type as the list endpoint, so the filter used to list a set of
        /// devices can be sent unchanged to export that set.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoDevices/Export")]
        public async Task<BaseResponse> ExportLotoDevicesAsync(int orgId, [FromBody] LotoDevicesFilterParamDto filter)
        {
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).ExportLotoDevicesAsync(orgId, filter);
            return outcome;
        }

        /// <summary>
        /// Deleting needs the module's Update privilege; no separate delete level is checked here.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoDevices, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoDevices), Update = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoDevices/{lotoDevicesId}")]
        public async Task<BaseResponse> DeleteLotoDevicesAsync(int orgId, int lotoDevicesId)
        {
            var outcome = await new LotoDevicesBll(_connectionString, CurrentUserDetails).DeleteLotoDevicesAsync(orgId, lotoDevicesId);
            return outcome;
        }
    }
}
