/*
 * Serves zone endpoints for an organisation under two route families. The plural Zones routes
 * return an organisation's zones and look up sites for a set of zone ids. The singular Zone routes
 * create, update, list, fetch and delete individual zones. Each action builds a ZonesBll from the
 * connection string read in the constructor and the current user, and returns its BaseResponse.
 * The two families differ in the second Authorise argument: false on the plural routes, true on
 * the singular ones. Every action also checks organisation access on the orgId route value.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ZonesController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and reused by every ZonesBll built in this request.
        /// </summary>
        private readonly string _connectionString;
        public ZonesController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Zones")]
        [MimetoAuthorise(ModuleName = "Zones", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetZonesAsync(int orgId)
        {
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.GetZonesAsync(orgId);
        }

        /// <summary>
        /// POST so that the zone ids can be sent as a body DTO. Both orgId and the request object
        /// are passed to the BLL.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Zones/Sites")]
        [MimetoAuthorise(ModuleName = "Zones", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSitesByZoneIdsAsync(int orgId,[FromBody] ZoneSitesRequestDbo request)
        {
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.GetSitesByZoneIdsAsync(orgId,request);
        }

        /// <summary>
        /// There is no [FromBody] attribute, but Web API binds complex types from the body by
        /// default, so request still comes from the JSON payload.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Zones", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Zone")]
        public async Task<BaseResponse> CreateZone(CreateZoneRequestDto request,int orgId)
        {
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.CreateZoneAsync(request,orgId);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Zones", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Zone/{zoneId}")]
        public async Task<BaseResponse> UpdateZone(UpdateZoneRequestDto request, int orgId,int zoneId)
        {
            // The route id overwrites any ZoneId in the body, so a client cannot update a
            // different zone than the one in the URL. If no body is sent, request is null and this
            // assignment throws before the BLL is reached.
            request.ZoneId = zoneId;
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.UpdateZoneAsync(request, orgId);
        }

        /// <summary>
        /// Listing is gated on the Create level like the write actions, while fetching a single
        /// zone needs only Read. The literal All does not clash with {zoneId}, because no other
        /// POST route uses that segment.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Zones", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Zone/All")]
        public async Task<BaseResponse> GetAllZones(int orgId, ZoneFilterDto filter)
        {
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.GetAllZonesAsync(orgId, filter);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Zones", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Zone/{zoneId}")]
        public async Task<BaseResponse> GetZoneById(int orgId,int zoneId)
        {
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.GetZoneByIdAsync(orgId, zoneId);
        }

        /// <summary>
        /// Delete needs the Update level.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Zones", Update = 2)]
        [Route("Organisations/{orgId}/Zone/{zoneId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Zones, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteZoneById(int orgId,int zoneId)
        {
            ZonesBll _bllZones = new ZonesBll(_connectionString, CurrentUserDetails);
            return await _bllZones.DeleteZoneByIdAsync(orgId,zoneId);
        }
    }
}
