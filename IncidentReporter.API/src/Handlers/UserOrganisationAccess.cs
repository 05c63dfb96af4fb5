using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using NLog;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Lets an action run only when the caller (the user of the bearer token) is an active member of
    /// the organisation the request names. The organisation id is read by RequestPropertyName from the
    /// route, the query string or the JSON body (PropertyLocation); a body value may be a list of ids,
    /// each of which must pass. ModuleName names the module the action belongs to, for the log.
    /// </summary>
    public class UserOrganisationAccess : ActionFilterAttribute
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ModuleNameEnum ModuleName { get; set; } = ModuleNameEnum.None;
        public string RequestPropertyName { get; set; } = "orgId";
        public PropertyLocationEnum PropertyLocation { get; set; } = PropertyLocationEnum.Route;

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

            List<int> orgIds;
            try
            {
                orgIds = ReadOrganisationIds(actionContext);
            }
            catch (Exception ex)
            {
                // a body that is not JSON, or an id that is not a number
                _logger.Warn(ex);
                orgIds = null;
            }
            if (orgIds == null)
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            try
            {
                // The organisations where the user has an active membership.
                var memberOf = jwt == null || jwt.userId <= 0
                    ? new List<int>()
                    : new UsersRepo(AppConfig.Conn("CONNECTION_STRING")).GetUserOrganisationIds(jwt.userId) ?? new List<int>();
                foreach (var orgId in orgIds)
                {
                    if (!memberOf.Contains(orgId))
                    {
                        _logger.Warn($"UserOrganisationAccess: user {jwt?.userId} is not in organisation {orgId} ({ModuleName}).");
                        actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden,
                            new BaseResponse(ResponseStatus.Fail)
                            {
                                ErrorCode = ErrorCode.ACCESS_DENIED_FOR_ORGANISATION,
                                Message = ErrorConstants.OrganisationAccessDenied,
                                // ErrorResponseHandler keeps this status instead of its 400 for Fail.
                                HttpStatusCode = (int)HttpStatusCode.Forbidden
                            });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>The organisation ids named by the request, or null when it names none.</summary>
        private List<int> ReadOrganisationIds(HttpActionContext actionContext)
        {
            string value = null;
            switch (PropertyLocation)
            {
                case PropertyLocationEnum.Route:
                    var routeValues = actionContext.ControllerContext.RouteData.Values;
                    var routeKey = routeValues.Keys.FirstOrDefault(k => string.Equals(k, RequestPropertyName, StringComparison.OrdinalIgnoreCase));
                    value = routeKey == null ? null : Convert.ToString(routeValues[routeKey]);
                    break;

                case PropertyLocationEnum.Query:
                    value = HttpUtility.ParseQueryString(actionContext.Request.RequestUri.Query)[RequestPropertyName];
                    break;

                case PropertyLocationEnum.Body:
                    if (actionContext.Request.Content == null)
                        return null;
                    var body = actionContext.Request.Content.ReadAsStringAsync().Result;
                    if (string.IsNullOrWhiteSpace(body))
                        return null;
                    var json = JToken.Parse(body) as JObject;
                    var property = json?.Properties().FirstOrDefault(p => string.Equals(p.Name, RequestPropertyName, StringComparison.OrdinalIgnoreCase));
                    if (property == null || property.Value.Type == JTokenType.Null)
                        return null;
                    if (property.Value is JArray list)
                        return list.Count == 0 ? null : list.Select(id => id.ToObject<int>()).ToList();
                    value = property.Value.ToString();
                    break;
            }

            int orgId;
            return int.TryParse(value, out orgId) ? new List<int> { orgId } : null;
        }
    }
}
