using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Resolves the real client IP for an inbound HTTP request.
    /// When the direct caller is a trusted reverse proxy
    /// (TRUSTED_PROXY_IPS in Web.config), the last entry of X-Forwarded-For
    /// is used; otherwise the caller IP is returned unchanged. This prevents
    /// X-Forwarded-For spoofing from direct connections while still logging
    /// the genuine client IP when traffic flows through the known proxy.
    /// </summary>
    public static class ClientIpHelper
    {
        /// <summary>
        /// Filled once at type load from TRUSTED_PROXY_IPS; when the setting is empty the set is
        /// empty and X-Forwarded-For is never used.
        /// </summary>
        private static readonly HashSet<string> _trustedProxyIps = ParseIps(AppConfig.Get("TRUSTED_PROXY_IPS"));

        public static string GetClientIp(HttpRequest request)
        {
            if (request == null)
            {
                return null;
            }

            return GetClientIp(request.UserHostAddress, request.Headers["X-Forwarded-For"]);
        }

        /// <summary>
        /// Pure resolver: X-Forwarded-For is only trusted when the direct caller IP
        /// is a known proxy. Otherwise the caller IP is returned.
        /// </summary>
        public static string GetClientIp(string callerIp, string forwardedFor)
        {
            return GetClientIp(callerIp, forwardedFor, _trustedProxyIps);
        }

        public static string GetClientIp(string callerIp, string forwardedFor, ISet<string> trustedProxyIps)
        {
            if (!IsValidIp(callerIp))
            {
                return null;
            }

            // Matching is by exact string in the set, so a differently written form of the same
            // address, for example with IPv6 zero compression, is not treated as trusted.
            if (trustedProxyIps.Contains(callerIp) && !string.IsNullOrWhiteSpace(forwardedFor))
            {
                var clientIp = forwardedFor.Split(',').Last().Trim();
                if (IsValidIp(clientIp))
                {
                    return clientIp;
                }
            }

            return callerIp;
        }

        public static HashSet<string> ParseIps(string ips)
        {
            return new HashSet<string>(
                (ips ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ip => ip.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsValidIp(string ip)
        {
            return !string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out _);
        }
    }
}
