/*
 * Exposes HTTP endpoints for an organisation's integrations. Creating and updating are limited to
 * organisation owners and pass an access check against the Integrations module, using the route's
 * id. Listing needs only owned-organisations authorisation. Each action builds a new
 * IntegrationsBLL from the configured connection string and the current user details, then returns
 * that BLL's BaseResponse unchanged, so no state carries over between requests.
 */
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    public class IntegrationsController : BaseController
    {
        /// <summary>
        /// The route id is used only by the access check; the integration itself comes from the
        /// request body, and the id is not handed to the BLL.
        /// </summary>
        [HttpPost, Authorise(AuthType.ORG_OWNER, true), Route("Organisations/{id}/Integrations"), Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Integrations, RequestPropertyName = "id", PropertyLocation = Models.PropertyLocationEnum.Route)]
        public BaseResponse CreateIntegration(IntegrationsDBO integration)
        {
            var integrationsBll = new IntegrationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return integrationsBll.CreateIntegration(integration);
        }

        /// <summary>
        /// No organisation id is taken here, so which integrations come back rests on the BLL and
        /// the current user details.
        /// </summary>
        [HttpGet, Authorise(AuthType.OWNED_ORGS, true), Route("Integrations")]
        public BaseResponse Get()
        {
            var integrationsBll = new IntegrationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return integrationsBll.Get();
        }

        /// <summary>
        /// integrationId in the route is not bound to any parameter; only the body object reaches
        /// UpdateIntegrationSettings.
        /// </summary>
        [HttpPut, Authorise(AuthType.ORG_OWNER, true), Route("Organisations/{id}/Integrations/{integrationId}")]
        [Handlers.UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Integrations, RequestPropertyName = "id", PropertyLocation = Models.PropertyLocationEnum.Route)] 
        public BaseResponse UpdateIntegrations(IntegrationsDBO integrations)
        {
            var integrationsBll = new IntegrationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return integrationsBll.UpdateIntegrationSettings(integrations);
        }
    }
}
