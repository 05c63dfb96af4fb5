/*
 * Gatekeeper for regular API actions. It reads the bearer token, verifies it and rejects
 * blacklisted token ids. It then builds a RequestParams from the URL path, the token's user and
 * the organisation of the request subdomain. AclBll decides access from those parameters and the
 * auth type, and reports license expiry separately. The same RequestParams is then stored on the
 * BaseController even when access was refused, so actions read the caller and route context from
 * CurrentUserDetails.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using JWT.Algorithms;
using JWT.Builder;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace IncidentReporter.API.Handlers
{
    public class Authorise : ActionFilterAttribute
    {
        /// <summary>
        /// Set only by the constructor, which defaults it to TOKEN_VALIDATION, so the Value read in
        /// OnActionExecuting always has a value.
        /// </summary>
        private AuthType? _authType;
        private bool _isLicenseRequired;
        /// <summary>
        /// Written through the out argument of AclBll.Authorise on each request and read right
        /// afterwards to choose the status code.
        /// </summary>
        private bool isLicenseExpired;

        private NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The named options are those the actions pass; no check here reads them, and they are
        /// kept on the attribute as read-only properties.
        /// </summary>
        public Authorise(AuthType authType = AuthType.TOKEN_VALIDATION, bool licenseRequired = true,
            bool TokenVerrification = false, bool CheckCompanyAdmin = false, bool isMasterUserRequired = false,
            bool hasNoToken = false, bool checkSite = false, bool useForeignKey = false,
            bool isThisAnonymousRequestBlockNecessary = false, bool skipForSystemUser = false)
        {
            _authType = authType;
            _isLicenseRequired = licenseRequired;
            this.TokenVerrification = TokenVerrification;
            this.CheckCompanyAdmin = CheckCompanyAdmin;
            IsMasterUserRequired = isMasterUserRequired;
            HasNoToken = hasNoToken;
            CheckSite = checkSite;
            UseForeignKey = useForeignKey;
            IsThisAnonymousRequestBlockNecessary = isThisAnonymousRequestBlockNecessary;
            SkipForSystemUser = skipForSystemUser;
        }

        public bool TokenVerrification { get; private set; }
        public bool CheckCompanyAdmin { get; private set; }
        public bool IsMasterUserRequired { get; private set; }
        public bool HasNoToken { get; private set; }
        public bool CheckSite { get; private set; }
        public bool UseForeignKey { get; private set; }
        public bool IsThisAnonymousRequestBlockNecessary { get; private set; }
        public bool SkipForSystemUser { get; private set; }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var token = GetToken(actionContext);
            if (String.IsNullOrWhiteSpace(token))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                return;
            }

            JwtPayload jwt = null;
            try
            {
                // The blacklist check by jti runs inside the try, so a decode failure, a null
                // payload or a repository error all end in 403.
                var jwtbll = new JwtBLL(AppConfig.Conn("CONNECTION_STRING"));
                jwt = DecodeToken(token, AppConfig.Get("JWT_SALT"));

                var jti = jwt.jti;
                if (jwtbll.CheckJtiBlacklisted(jti))
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
                return;
            }

            // Route values come first; the token's user, portal flag and the raw token are then
            // layered onto the same object.
            RequestParams requestParams = ExtractRouteParams(actionContext);
            requestParams.CurentUserId = jwt.userId;
            requestParams.IsPortalUser = jwt.IsPortalUser;
            requestParams.AuthToken = token;

            // Null when the request has no subdomain, when the subdomain maps to no organisation,
            // or when resolution fails.
            requestParams.SubdomainOrgId = ResolveSubdomainOrgId();

            AclBll aclBll = new AclBll(AppConfig.Conn("CONNECTION_STRING"));

            var result = aclBll.Authorise(requestParams, _authType.Value, out isLicenseExpired, _isLicenseRequired);

            // On refusal, an expired license gives 405 and any other refusal gives 401.
            if (!result)
            {
                if (isLicenseExpired)
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
                else
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            // Runs even after a refusal status has been set, so CurrentUserDetails is filled
            // whenever the token decoded.
            var controller = (BaseController)actionContext.ControllerContext.Controller;
            controller.CurrentUserDetails = requestParams;
        }

        /// <summary>
        /// Maps the request subdomain to an organisation id through the process-wide MemoryCache.
        /// The key is lowercased, so "Acme" and "acme" share an entry. A database miss is stored as
        /// 0, and a cached 0 comes back as null. Any exception is logged and yields null, so
        /// resolution never stops the request.
        /// </summary>
        private int? ResolveSubdomainOrgId()
        {
            try
            {
                var subdomain = Utils.GetSubdomainFromRequest();
                if (string.IsNullOrWhiteSpace(subdomain))
                    return null;

                var cacheKey = $"SubdomainOrgId_{subdomain.ToLowerInvariant()}";
                var cached = MemoryCache.Default.Get(cacheKey);
                if (cached != null)
                {
                    var cachedOrgId = (int)cached;
                    return cachedOrgId > 0 ? cachedOrgId : (int?)null;
                }

                var repo = new UsersRepo(AppConfig.Conn("CONNECTION_STRING"));
                var orgId = repo.GetOrganisationIdBySubdomain(subdomain);
                // Cache including negative lookups to avoid DB hammering
                MemoryCache.Default.Set(cacheKey, orgId ?? 0, DateTimeOffset.Now.AddMinutes(SubdomainOrgCacheMinutes));
                return orgId > 0 ? orgId : (int?)null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Absolute lifetime of each subdomain entry, counted from when it is set.
        /// </summary>
        const int SubdomainOrgCacheMinutes = 30;

        private string GetToken(HttpActionContext actionContext)
        {
            string tkn = string.Empty;
            try
            {
                // Removes a seven-character scheme prefix such as "Bearer ". A header shorter than
                // seven characters makes Substring throw, and an absent header makes GetValues
                // throw. Both are swallowed and give an empty token, which the caller answers with
                // 400.
                var headers = actionContext.Request.Headers.GetValues("Authorization");
                if (headers != null && headers.Count() > 0)
                {
                    tkn = headers.First() ?? string.Empty;
                    tkn = tkn.Substring(7).Trim();
                }
            }
            catch (Exception)
            {
            }

            return tkn;
        }

        /// <summary>
        /// Same HMAC-SHA256 verification as the admin filter: a bad signature throws, and a blank
        /// payload returns null.
        /// </summary>
        private JwtPayload DecodeToken(string token, string secret)
        {
            var decodedToken = new JwtBuilder()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(new[] { secret })
                .MustVerifySignature()
                .Decode(token);

            return string.IsNullOrWhiteSpace(decodedToken) ? null : JsonConvert.DeserializeObject<JwtPayload>(decodedToken);
        }

        /// <summary>
        /// Reads the slash-trimmed path into route parameters. With four or more segments,
        /// "/api/12/incidents/45" gives OrgId 12, Resource "incidents" and ResourceId 45. With two
        /// or three segments, "incidents/7" gives Resource "incidents", SubResource "7" and
        /// ResourceId 7. Numbers that fail to parse stay 0, a single segment sets only FullPath,
        /// and an empty path returns null.
        /// </summary>
        private RequestParams ExtractRouteParams(HttpActionContext context)
        {
            RequestParams requestParams = null;
            string path = (context.Request.RequestUri.AbsolutePath ?? string.Empty).Trim("/".ToCharArray());
            if (String.IsNullOrWhiteSpace(path))
                return requestParams;

            string[] arr = path.Split('/');
            if (arr == null || arr.Length <= 0)
                return requestParams;

            requestParams = new RequestParams();

            if (arr.Length >= 4)
            {
                requestParams.Resource = arr[2];

                int resourceId = 0;

                Int32.TryParse(arr[1], out int orgId);
                requestParams.OrgId = orgId;

                Int32.TryParse(arr[3], out resourceId);

                requestParams.ResourceId = resourceId;
            }
            else if (arr.Length >= 2)
            {
                requestParams.Resource = arr[0];
                requestParams.SubResource = arr[1];

                int resourceId = 0;
                Int32.TryParse(arr[1], out resourceId);
                requestParams.ResourceId = resourceId;
            }

            if (arr.Length >= 2)
            {
                // When the lowercased first segment names the organisation table, the second
                // segment replaces any OrgId parsed earlier; Convert.ToInt32 throws
                // FormatException if that segment is not numeric.
                if (arr[0].ToLower().Equals(Constants.ORG_TABLE_NAME))
                {
                    requestParams.OrgId = Convert.ToInt32(arr[1]);
                }
            }

            requestParams.FullPath = path;

            return requestParams;
        }
    }
}
