/*
 * Serves embedded dashboard endpoints for an organisation, each guarded by token validation and a
 * Dashboard-module access check on the route's orgId. The first group binds its body through Web
 * API and returns the EmbedBll's BaseResponse directly. The mobile group reads the raw body with
 * EmbedMobileJson.Read and passes it to EmbedMobileBll. It then builds the HTTP response by hand
 * from the returned EmbedMobileResult, so the status code and JSON shape come from that result and
 * EmbedMobileJson.Write rather than from content negotiation. Every action creates its business
 * object per call from the configured connection string and the current user.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using Newtonsoft.Json;


namespace IncidentReporter.API.Controllers
{
    public class EmbedController : BaseController
    {
        [HttpGet]
        [Route("Organisation/{orgId}/Embed/Dashboards")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetDashboards(int orgId)
        {
            var embedBll = new EmbedBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await embedBll.GetDashboardsAsync(orgId);
        }

        /// <summary>
        /// Unlike the mobile actions below, the body here is bound by Web API's [FromBody]
        /// formatter.
        /// </summary>
        [HttpPost]
        [Route("Organisation/{orgId}/Embed/GuestToken")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetGuestToken(int orgId, [FromBody]EmbedGuestTokenRequestDTO request)
        {
            var embedBll = new EmbedBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await embedBll.GetGuestTokenAsync(orgId, request);
        }

        [HttpGet]
        [Route("Organisation/{orgId}/Embed/DashboardAccess")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetDashboardAccess(int orgId)
        {
            var embedBll = new EmbedBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await embedBll.GetDashboardAccessAsync(orgId);
        }

        /// <summary>
        /// Shares its route with GetDashboardAccess, and the HTTP verb selects between reading
        /// access and granting it.
        /// </summary>
        [HttpPost]
        [Route("Organisation/{orgId}/Embed/DashboardAccess")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GrantDashboardAccess(int orgId, [FromBody]GrantDashboardAccessRequestDTO request)
        {
            var embedBll = new EmbedBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await embedBll.GrantDashboardAccessAsync(orgId, request);
        }

        [HttpPost]
        [Route("Organisation/{orgId}/Embed/ChartSpecs")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<HttpResponseMessage> GetChartSpecs(int orgId)
        {
            // A missing or malformed body reaches GetChartSpecsAsync as null, because
            // ReadBodyAsync swallows JSON errors.
            EmbedMasterDashboardRequestDTO request = await this.ReadBodyAsync<EmbedMasterDashboardRequestDTO>();
            var embedBll = new EmbedMobileBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            EmbedMobileResult result = await embedBll.GetChartSpecsAsync(orgId, request);
            return JsonResponse(result);
        }

        [HttpPost]
        [Route("Organisation/{orgId}/Embed/DashboardFilters")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<HttpResponseMessage> GetDashboardFilters(int orgId)
        {
            EmbedMasterDashboardRequestDTO request = await this.ReadBodyAsync<EmbedMasterDashboardRequestDTO>();
            var embedBll = new EmbedMobileBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            EmbedMobileResult result = await embedBll.GetDashboardFiltersAsync(orgId, request);
            return JsonResponse(result);
        }

        [HttpPost]
        [Route("Organisation/{orgId}/Embed/ChartData")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Dashboard, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<HttpResponseMessage> GetChartData(int orgId)
        {
            // Uses the chart-data request type, while ChartSpecs and DashboardFilters share
            // EmbedMasterDashboardRequestDTO.
            EmbedChartDataRequestDTO request = await this.ReadBodyAsync<EmbedChartDataRequestDTO>();
            var embedBll = new EmbedMobileBll(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            EmbedMobileResult result = await embedBll.GetChartDataAsync(orgId, request);
            return JsonResponse(result);
        }

        /// <summary>
        /// Reads the whole request body as a string and deserializes it with EmbedMobileJson.Read
        /// instead of the framework's formatter. Any JsonException yields null, so callers never
        /// see a parse error. An empty body also deserializes to null.
        /// </summary>
        private async Task<T> ReadBodyAsync<T>() where T : class
        {
            string json = await this.Request.Content.ReadAsStringAsync();
            try
            {
                return JsonConvert.DeserializeObject<T>(json, EmbedMobileJson.Read);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the reply manually: the status comes from result.StatusCode, and only result.Body
        /// is serialized, with EmbedMobileJson.Write, as UTF-8 application/json. Nothing else from
        /// the result is written.
        /// </summary>
        private static HttpResponseMessage JsonResponse(EmbedMobileResult result)
        {
            return new HttpResponseMessage(result.StatusCode)
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(result.Body, EmbedMobileJson.Write),
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
        }
    }
}
