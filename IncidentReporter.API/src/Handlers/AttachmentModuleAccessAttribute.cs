using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using NLog;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// For actions that read stored attachments named in the request (DescribeImage's Paths): an
    /// attachment of a module record (attachments/module_record_attachments/{orgId}/{moduleId}/...)
    /// may be read only by a user whose roles in the route's organisation may read that module, asked
    /// of the access-control service as MimetoAuthorise does. Other paths are left to the action's own
    /// checks, and users that are not portal users are not checked, as in MimetoAuthorise.
    /// </summary>
    public class AttachmentModuleAccessAttribute : ActionFilterAttribute
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var token = AccessToken.Get(actionContext);
            if (string.IsNullOrWhiteSpace(token))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            JwtPayload jwt;
            try
            {
                jwt = AccessToken.Decode(token);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }

            if (jwt == null || !jwt.IsPortalUser)
                return;

            int orgId;
            object routeOrgId;
            if (!actionContext.ControllerContext.RouteData.Values.TryGetValue("orgId", out routeOrgId)
                || !int.TryParse(Convert.ToString(routeOrgId), out orgId))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            var request = OblaLioFormReader.Read(HttpContext.Current);
            var moduleIds = OblaLioApiHelper.ResolveImagePaths(request?.Paths)
                .Select(path => OblaLioApiHelper.GetModuleIdFromPath(OblaLioApiHelper.NormaliseOrgAttachmentPath(path, orgId)))
                .Where(moduleId => moduleId.HasValue)
                .Select(moduleId => moduleId.Value)
                .Distinct()
                .ToList();
            if (moduleIds.Count == 0)
                return;

            List<int> roles = null;
            if (jwt.OrgMimetoRoles == null || !jwt.OrgMimetoRoles.TryGetValue(orgId, out roles) || roles == null || roles.Count == 0)
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                return;
            }

            foreach (var moduleId in moduleIds)
            {
                bool readable = roles.Any(role =>
                {
                    try
                    {
                        return TaltetorApiHelper.ValidateAccess(role, moduleId, null, 1, null, null);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, $"AttachmentModuleAccess: access check failed for role {role}, module {moduleId}.");
                        return false;
                    }
                });

                if (!readable)
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    return;
                }
            }
        }
    }
}
