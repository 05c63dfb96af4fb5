using System;
using System.Linq;
using System.Web.Http.Controllers;
using IncidentReporter.API.Models;
using JWT.Algorithms;
using JWT.Builder;
using Newtonsoft.Json;

namespace IncidentReporter.API.Handlers
{
    /// <summary>
    /// Reads the bearer token of a request and checks its signature with JWT_SALT, as the access
    /// attributes written after Authorise do (UserOrganisationAccess, InternalAuthorise,
    /// AttachmentModuleAccess).
    /// </summary>
    internal static class AccessToken
    {
        /// <summary>The token after "Bearer ", or an empty string when the header is missing.</summary>
        public static string Get(HttpActionContext actionContext)
        {
            var header = actionContext.Request.Headers.Authorization;
            if (header == null || !"Bearer".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return (header.Parameter ?? string.Empty).Trim();
        }

        /// <summary>Throws when the signature does not match or the token has expired.</summary>
        public static JwtPayload Decode(string token)
        {
            var json = new JwtBuilder()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(AppConfig.Get("JWT_SALT"))
                .MustVerifySignature()
                .Decode(token);

            var payload = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<JwtPayload>(json);
            if (payload != null && !string.IsNullOrWhiteSpace(payload.OrgRoles))
                payload.OrgMimetoRoles = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>>(payload.OrgRoles);
            return payload;
        }
    }
}
