/*
 * Guards admin endpoints. It takes a bearer token from the Authorization header and verifies and
 * decodes it. It then asks AdminRepo, in turn, for the module id, the user's active role ids and
 * whether those roles hold the required privileges on that module. Any failed step sets a
 * response, which stops the action. Success only fills CurrentUserDetails on a BaseController when
 * that value is still empty.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using JWT.Algorithms;
using JWT.Builder;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Authorisation filter for admin-user endpoints (Modules → Privileges → Roles).
    /// Uses module-to-privilege mapping instead of ACL tables.
    /// Decodes JWT token, looks up the module and the user's active roles, then checks the role privileges.
    /// </summary>
    public class AdminAuthoriseAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Name looked up in the admin module table; an empty or whitespace value makes every
        /// request fail with 403.
        /// </summary>
        public String ModuleName { get; set; } = string.Empty;
        /// <summary>
        /// The four flags are passed to HasPrivilegeAsync exactly as set; when none is set, the
        /// filter turns on RequireRead before the check.
        /// </summary>
        public bool RequireRead { get; set; }
        public bool RequireCreate { get; set; }
        public bool RequireUpdate { get; set; }
        public bool RequireDelete { get; set; }

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, System.Threading.CancellationToken cancellationToken)
        {
            // A missing, short or blank header yields an empty token, which is answered with 400
            // rather than 403.
            var token = GetToken(actionContext);
            if (String.IsNullOrWhiteSpace(token))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            JwtPayload jwt;
            try
            {
                // A signature failure or a malformed token throws here; any exception is logged
                // and mapped to 403.
                jwt = DecodeToken(token, AppConfig.Get("JWT_SALT"));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }

            var currentUserId = jwt.userId;
            // User ids count as valid only when they are positive.
            if (currentUserId <= 0)
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }

            // ModuleName must be set on the attribute
            if (String.IsNullOrWhiteSpace(ModuleName))
            {
                _logger.Warn("AdminAuthorise: ModuleName is not set.");
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }

            // Default to Read if nothing specified
            if (!RequireRead && !RequireCreate && !RequireUpdate && !RequireDelete)
                RequireRead = true;

            try
            {
                // A new repository is built on every request from the configured connection
                // string.
                var connStr = AppConfig.Conn("CONNECTION_STRING");
                var adminRepo = new AdminRepo(connStr);

                // Order matters: an unknown module (id 0 or less) is rejected before any role
                // lookup, and a user with no active roles is rejected before the privilege query.
                int moduleId = await adminRepo.GetModuleIdByNameAsync(ModuleName);
                if (moduleId <= 0)
                {
                    _logger.Warn($"AdminAuthorise: Module '{ModuleName}' not found in admin_modules.");
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return;
                }

                var roleIds = await adminRepo.GetActiveRoleIdsByUserAsync(currentUserId);
                if (roleIds == null || roleIds.Count == 0)
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return;
                }

                // All four flags go in together, so the outcome when several actions are required
                // depends on how the repository combines them.
                bool authorised = await adminRepo.HasPrivilegeAsync(
                    moduleId, roleIds, RequireRead, RequireCreate, RequireUpdate, RequireDelete);

                if (!authorised)
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return;
                }

                // Populate CurrentUserDetails on BaseController for downstream use
                if (actionContext.ControllerContext.Controller is BaseController baseController)
                {
                    // An existing value, such as one set by another filter, is kept and not
                    // overwritten.
                    if (baseController.CurrentUserDetails == null)
                    {
                        baseController.CurrentUserDetails = new RequestParams
                        {
                            CurentUserId = currentUserId,
                            IsPortalUser = jwt.IsPortalUser
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Database or lookup failures become 500, unlike token problems, which give 403.
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        private static string GetToken(HttpActionContext actionContext)
        {
            try
            {
                // Drops the first seven characters, the length of a "Bearer " prefix, without
                // checking the scheme: "Bearer abc" gives "abc", and a header of seven characters
                // or fewer gives an empty string. GetValues throws when the header is absent, and
                // the catch turns that into an empty token too.
                var header = actionContext.Request.Headers.GetValues("Authorization")?.FirstOrDefault() ?? string.Empty;
                return header.Length > 7 ? header.Substring(7).Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static JwtPayload DecodeToken(string token, string secret)
        {
            // Verifies the HMAC-SHA256 signature with the configured secret and returns the
            // payload JSON; a blank payload gives null, otherwise it is deserialized into
            // JwtPayload.
            var decodedToken = new JwtBuilder()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(new[] { secret })
                .MustVerifySignature()
                .Decode(token);

            return string.IsNullOrWhiteSpace(decodedToken)
                ? null
                : JsonConvert.DeserializeObject<JwtPayload>(decodedToken);
        }
    }
}
