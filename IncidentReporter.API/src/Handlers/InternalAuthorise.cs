using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using NLog;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// For calls from other services (AuthType.INTERNAL): the bearer token must be one of the
    /// organisation API tokens the API issued (OrganisationBLL.APITokens, table api_tokens), for an
    /// organisation of the token's user. The caller then acts as that user in that organisation.
    /// With licenseRequired the organisation needs an active invoice, else 405 as in AclBll.
    /// </summary>
    public class InternalAuthorise : ActionFilterAttribute
    {
        private readonly AuthType _authType;
        private readonly bool _isLicenseRequired;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public InternalAuthorise(AuthType authType, bool licenseRequired = true)
        {
            _authType = authType;
            _isLicenseRequired = licenseRequired;
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var token = AccessToken.Get(actionContext);
            if (string.IsNullOrWhiteSpace(token))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            try
            {
                var jwt = AccessToken.Decode(token);
                var connectionString = AppConfig.Conn("CONNECTION_STRING");
                var orgRepo = new OrganisationRepo(connectionString);

                // The organisation whose API token this is.
                int? orgId = jwt?.OrgMimetoRoles?.Keys
                    .Where(id => orgRepo.CheckAPITokensExists(id)?.Token == token)
                    .Select(id => (int?)id)
                    .FirstOrDefault();

                if (_authType != AuthType.INTERNAL || orgId == null)
                {
                    _logger.Warn($"InternalAuthorise: token of user {jwt?.userId} is no API token ({_authType}).");
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    return;
                }

                if (_isLicenseRequired && new UsersRepo(connectionString).GetActiveInvoice(orgId.Value) == null)
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
                    return;
                }

                if (actionContext.ControllerContext.Controller is BaseController controller)
                {
                    controller.CurrentUserDetails = new RequestParams
                    {
                        CurentUserId = jwt.userId,
                        OrgId = orgId.Value,
                        IsPortalUser = jwt.IsPortalUser,
                        FullPath = actionContext.Request.RequestUri.AbsolutePath.Trim('/')
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
        }
    }
}
