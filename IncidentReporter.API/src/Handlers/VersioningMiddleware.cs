/*
 * Records a version entry for a configured module and organisation after each successful Web API
 * action. The organisation id is taken from route values, then the query string, then the JSON
 * request body, and the module id is looked up by name through VersionsRepo. When both ids are
 * found, the filter checks for an existing version of the module, organisation and Type, then
 * updates it or inserts a new one. Errors are logged and caught, so the action's response is left
 * as it was.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace IncidentReporter.API.Handlers
{
    public class VersioningMiddleware : ActionFilterAttribute
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _connectionString = AppConfig.Conn("CONNECTION_STRING");

        public string ModuleName { get; set; }
        /// <summary>
        /// Unless set, Type is Data, and its enum name is the type key passed to every repo call.
        /// </summary>
        public VersionType Type { get; set; } = VersionType.Data;

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // A null response or a non-2xx status skips versioning entirely.
            if (actionExecutedContext.Response != null && actionExecutedContext.Response.IsSuccessStatusCode)
            {
                try
                {
                    var orgId = GetOrgId(actionExecutedContext.ActionContext);
                    var moduleId = GetModuleIdFromName(ModuleName);

                    // If either id cannot be resolved, nothing is written.
                    if (orgId != null && moduleId != null)
                    {
                        var repo = new VersionsRepo(_connectionString);
                        decimal? version = repo.GetVersionByModuleId(orgId.Value, moduleId.Value, Type.ToString());
                        // A non-null version means a row already exists, so it is updated;
                        // otherwise a first row is inserted.
                        if (version != null)
                            repo.UpdateModuleVersion(orgId.Value, moduleId.Value, Type.ToString());
                        else
                            repo.InsertModuleVersion(orgId.Value, moduleId.Value, Type.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error updating version in VersioningMiddleware");
                }
            }

            base.OnActionExecuted(actionExecutedContext);
        }

        /// <summary>
        /// Returns the first source that yields a parseable integer: route, then query, then body.
        /// Returns null when none does or when any step throws.
        /// </summary>
        private int? GetOrgId(HttpActionContext actionContext)
        {
            try
            {
                // 1) Check route values (e.g., /api/.../{orgId}/...)
                if (actionContext.ControllerContext.RouteData.Values.ContainsKey("orgId") &&
                    int.TryParse(actionContext.ControllerContext.RouteData.Values["orgId"].ToString(), out var orgFromRoute))
                {
                    return orgFromRoute;
                }

                // 2) Check query string
                var queryParams = HttpUtility.ParseQueryString(actionContext.Request.RequestUri.Query);
                if (!String.IsNullOrWhiteSpace(queryParams["OrgId"]) &&
                    int.TryParse(queryParams["OrgId"], out var orgFromQuery))
                {
                    return orgFromQuery;
                }

                // 3) Check POST body JSON
                if (actionContext.Request.Content != null)
                {
                    var body = actionContext.Request.Content.ReadAsStringAsync().Result;
                    if (!String.IsNullOrEmpty(body))
                    {
                        dynamic parsed = JsonConvert.DeserializeObject(body);
                        int orgFromBody = 0;
                        // The value is turned into a string before parsing, so both {"OrgId":42}
                        // and {"OrgId":"42"} give 42.
                        if (parsed?.OrgId != null && int.TryParse(parsed.OrgId.ToString(), out orgFromBody))
                        {
                            return orgFromBody;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error retrieving OrgId in VersioningMiddleware");
            }

            return null;
        }

        /// <summary>
        /// Retrieve ModuleId from ModuleName
        /// </summary>
        private int? GetModuleIdFromName(string moduleName)
        {
            // A blank ModuleName returns null without touching the database.
            if (String.IsNullOrWhiteSpace(moduleName))
                return null;

            try
            {
                return new VersionsRepo(_connectionString).GetModuleIdByName(moduleName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error retrieving ModuleId in VersioningMiddleware");
                // A failed lookup is treated like an unknown module, which skips versioning.
                return null;
            }
        }
    }
}
