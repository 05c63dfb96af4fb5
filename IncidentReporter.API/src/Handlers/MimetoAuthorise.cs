/*
 * Authorises Web API requests from an HMAC-SHA256 signed JWT and from per-organisation role
 * permissions on one or more modules. OnActionExecuting reads and verifies the token, then lets
 * self-access, non-portal users and organisation "0" through without further checks. For other
 * requests it finds the organisation id in the route, the query string or the JSON body, looks up
 * the user's roles for that organisation and asks HasModuleAccess about every listed module. For
 * app clients, app module names are tried first, resolved through GetAppModuleNames from
 * repository mappings cached for 30 minutes. Setting actionContext.Response stops the action, and
 * leaving it null lets the action run.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.API.Controllers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using JWT;
using JWT.Serializers;
using JWT.Algorithms;
using JWT.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace IncidentReporter.API.Handlers
{
    public class MimetoAuthorise : ActionFilterAttribute
    {
        private NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The cache key is this prefix plus the lowercased module name, so "Incidents" and
        /// "incidents" share one entry.
        /// </summary>
        private const string AppModulesCacheKeyPrefix = "MimetoAppModules_";
        private const int AppModulesCacheMinutes = 30;

        /// <summary>
        /// -1 means unset and becomes null before ValidateAccess is called; ModuleId also decides
        /// whether an empty ModuleName still gets checked.
        /// </summary>
        public int ModuleId { get; set; } = -1;
        public string ModuleName { get; set; } = string.Empty;

        /// <summary>
        /// Each -1 becomes null, so that permission is passed as null to ValidateAccess; if all
        /// three are 0, Read is set to 1 on this attribute instance.
        /// </summary>
        public int Read { get; set; } = -1;
        public int Create { get; set; } = -1;
        public int Update { get; set; } = -1;

        /// <summary>
        /// When true, a caller whose token userId equals the route's userId value skips every role
        /// check.
        /// </summary>
        public bool AllowSelfAccess { get; set; }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            string authToken = GetToken(actionContext);

            // A missing header or one too short to hold a token gives 400 before any decoding.
            if (string.IsNullOrWhiteSpace(authToken))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            JwtPayload authData = null;
            try
            {
                // A bad signature or malformed token makes DecodeToken throw, which is logged and
                // answered with 403.
                authData = DecodeToken(authToken, AppConfig.Get("JWT_SALT"));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }

            // For example, route userId 42 and token userId 42 return at once when AllowSelfAccess
            // is set.
            if (AllowSelfAccess
                && actionContext.ControllerContext.RouteData.Values.ContainsKey("userId")
                && authData.userId == Convert.ToInt32(actionContext.ControllerContext.RouteData.Values["userId"]))
                return;

            // Tokens not flagged as portal users pass without any module check.
            if (!authData.IsPortalUser)
                return;

            string orgId = null;
            //request URL param name == "orgId"
            if (actionContext.ControllerContext.RouteData.Values.ContainsKey("orgId"))
                orgId = actionContext.ControllerContext.RouteData.Values["orgId"].ToString();

            // This is the query-string fallback; "OrgId" wins over "OrganisationId" when both are
            // present.
            if (string.IsNullOrWhiteSpace(orgId))
            {
                //request URL param name == "OrgId" || "OrganisationId"
                NameValueCollection query = HttpUtility.ParseQueryString(actionContext.Request.RequestUri.Query);
                orgId = query["OrgId"] ?? query["OrganisationId"];
            }

            if (string.IsNullOrWhiteSpace(orgId) && actionContext.Request.Content != null) //request body param name == "OrgId"
            {
                // Blocks on the body read; only an integer OrgId or an array of integers is taken
                // from the body.
                var requestBody = actionContext.Request.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(requestBody))
                {
                    dynamic request = JsonConvert.DeserializeObject(requestBody);
                    if (request != null && request.OrgId != null)
                    {
                        if (request.OrgId is int || request.OrgId is int? || (request.OrgId is JValue && ((JValue)request.OrgId).Type == JTokenType.Integer))
                            orgId = request.OrgId.ToString();
                        else if (request.OrgId is JArray)
                        {
                            JArray list = (JArray)request.OrgId;
                            // For example, [3,5] becomes "3,5"; only a value that parses as one
                            // int can match a role entry in the lookup below.
                            orgId = string.Join(",", list.Select(id => id.ToObject<int>()));
                        }
                    }
                }
            }

            // Organisation "0" skips the role checks.
            if (orgId == "0")
                return;

            // Parse the module names
            List<string> moduleNames = ModuleName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(name => name.Trim())
                                      .ToList();
            // When ModuleName is empty but ModuleId is set, an empty name is added so the loop
            // still runs once; for example, ModuleId 7 checks ValidateAccess(role, 7, "", ...).
            if (!moduleNames.Any() && ModuleId != -1)
                moduleNames.Add(ModuleName);

            // OrgRoles is a JSON string mapping organisation ids to role id lists, such as
            // {"12":[3,4]}.
            authData.OrgMimetoRoles = JsonConvert.DeserializeObject<Dictionary<int, List<int>>>(authData.OrgRoles);

            // All three set to 0 is treated as a read-only requirement.
            if (Read == 0 && Create == 0 && Update == 0) Read = 1;

            int? read = Read == -1 ? (int?)null : Read;
            int? create = Create == -1 ? (int?)null : Create;
            int? update = Update == -1 ? (int?)null : Update;
            int? moduleId = ModuleId == -1 ? (int?)null : ModuleId;

            bool passed = false;

            List<int> roles;
            int orgRoleKey;
            // A null orgId is parsed as "0", which maps to key 0; a non-numeric value or a missing
            // entry gives 401.
            if (int.TryParse(orgId ?? "0", out orgRoleKey) && authData.OrgMimetoRoles != null 
                && authData.OrgMimetoRoles.TryGetValue(orgRoleKey, out roles))
            {
                roles = authData.OrgMimetoRoles[Convert.ToInt32(orgId)];
            }
            else
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                return;
            }

            // One role is enough, but it must grant every module; an empty or null role list
            // leaves passed false and gives 401.
            if (roles != null && roles.Any())
            {
                foreach (var role in roles)
                {
                    // Check if the user has access for all modules
                    bool hasAllModuleAccess = true;

                    foreach (var currentModuleName in moduleNames)
                    {
                        if (!HasModuleAccess(role, moduleId, currentModuleName, read, create, update, authData.IsAppClient))
                        {
                            hasAllModuleAccess = false;
                            break;
                        }
                    }

                    // If all modules are accessible, break out of the loop
                    if (hasAllModuleAccess)
                    {
                        passed = true;
                        break;
                    }
                }
            }
            // if user does not have access to one of the modules then access for all is denied
            if (!passed)
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
        }

        /// <summary>
        /// For app clients each app module name is checked with a null moduleId, and an exception
        /// only logs a warning before the next name is tried. If none grants access, the check
        /// falls back to the portal module with moduleId, whose exceptions are not caught here.
        /// </summary>
        private bool HasModuleAccess(int role, int? moduleId, string moduleName, int? read, int? create, int? update, bool isAppClient)
        {
            if (isAppClient)
            {
                foreach (var appModuleName in GetAppModuleNames(moduleName))
                {
                    try
                    {
                        if (TaltetorApiHelper.ValidateAccess(role, null, appModuleName, read, create, update))
                            return true;
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, string.Format("App module access validation failed for module: {0}", appModuleName));
                    }
                }
            }

            // Call the existing validation function for each module
            return TaltetorApiHelper.ValidateAccess(role, moduleId, moduleName, read, create, update);
        }

        /// <summary>
        /// Tries, in order: a name already prefixed "app-"; repository mappings; keys of
        /// AppToPortalModuleExceptions whose value matches the name, ignoring case; and otherwise
        /// "app-" plus the name, so "Incidents" becomes "app-Incidents".
        /// </summary>
        private List<string> GetAppModuleNames(string moduleName)
        {
            if (moduleName.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
                return new List<string> { moduleName };

            List<string> mappedModuleNames = GetMappedAppModuleNames(moduleName);
            if (mappedModuleNames.Any())
                return mappedModuleNames;

            List<string> appModuleNames = ConstantsDBO.AppToPortalModuleExceptions
                .Where(module => string.Equals(module.Value, moduleName, StringComparison.OrdinalIgnoreCase))
                .Select(module => module.Key)
                .ToList();

            if (!appModuleNames.Any())
                return new List<string> { $"app-{moduleName}" };

            return appModuleNames;
        }

        /// <summary>
        /// Empty results are cached too, so a module without mappings skips the repository for 30
        /// minutes. A failed lookup is not cached and returns an empty list, which sends
        /// GetAppModuleNames on to its next source.
        /// </summary>
        private List<string> GetMappedAppModuleNames(string moduleName)
        {
            string cacheKey = AppModulesCacheKeyPrefix + moduleName.ToLowerInvariant();
            if (System.Runtime.Caching.MemoryCache.Default.Get(cacheKey) is List<string> cachedNames)
                return cachedNames;

            try
            {
                var appModuleNames = new OrganisationRepo(AppConfig.Conn("CONNECTION_STRING"))
                    .GetAppModuleNamesByPortalModuleName(moduleName) ?? new List<string>();

                System.Runtime.Caching.MemoryCache.Default.Set(
                    cacheKey,
                    appModuleNames,
                    DateTimeOffset.Now.AddMinutes(AppModulesCacheMinutes)
                );

                return appModuleNames;
            }
            catch (Exception e)
            {
                _logger.Warn(e, string.Format("Failed to fetch app modules mapped to portal module: {0}", moduleName));
                return new List<string>();
            }
        }

        /// <summary>
        /// Drops the first seven characters, the length of a "Bearer " scheme prefix, so "Bearer
        /// abc" becomes "abc"; a header shorter than seven characters yields an empty token.
        /// </summary>
        private string GetToken(HttpActionContext actionContext)
        {
            string token = string.Empty;
            string authToken = string.Empty;
            try
            {
                IEnumerable<string> headerValues;
                if (actionContext.Request.Headers.TryGetValues("Authorization", out headerValues) && headerValues != null && headerValues.Count() > 0)
                {
                    authToken = headerValues.First() ?? string.Empty;
                    token = authToken.Length >= 7 ? authToken.Substring(7).Trim() : string.Empty;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return token;
        }

        private JwtPayload DecodeToken(string token, string secret)
        {
            // The signature is verified with the JWT_SALT secret passed in by the caller, and
            // Decode throws on a mismatch; the returned JSON claims are then mapped onto
            // JwtPayload.
            var json = new JwtBuilder()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(secret)
                .MustVerifySignature()
                .Decode(token);

            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<JwtPayload>(json);
        }
    }
}
