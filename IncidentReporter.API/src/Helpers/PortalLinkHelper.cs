using System;
using System.Collections.Generic;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using NLog;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Builds the full portal link for an organisation. The host (optionally holding a
    /// "{subdomain}" placeholder) is taken from the given config key.
    ///
    /// The organisation's subdomain is read via
    /// OrganisationRepo.GetSubDomainsForActiveOrganisationsAsync and cached; the URL itself
    /// is computed by DAL's SubDomainUrlHelper.
    /// </summary>
    public static class PortalLinkHelper
    {
        private const int DefaultCacheSeconds = 300;

        private static readonly object SyncLock = new object();
        private static readonly Logger ExceptionLogger = LogManager.GetLogger("ExceptionLogger");
        private static readonly Logger LinkTraceLogger = LogManager.GetLogger("SubDomainLinks");
        /// <summary>
        /// Read once at type load; changing the setting takes effect only after a restart.
        /// </summary>
        private static readonly bool TracePortalLinks = string.Equals(AppConfig.Get("SUBDOMAIN_LINK_LOG"), "true", StringComparison.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> HostPatterns = SubDomainUrlHelper.ParseHostPatterns(AppConfig.Get("SUBDOMAIN_HOST_PATTERNS"));
        private static Dictionary<int, string> _subDomainsByOrganisationId = new Dictionary<int, string>();
        private static DateTime _loadedAtUtc = DateTime.MinValue;

        public static string PortalLink(string configKey, long? organisationId)
        {
            string raw = AppConfig.Get(configKey);
            // A missing organisation id becomes 0, which resolves to no subdomain.
            var subDomain = GetSubDomain(organisationId ?? 0);
            var url = SubDomainUrlHelper.Apply(raw, subDomain, HostPatterns);
            if (TracePortalLinks)
            {
                LinkTraceLogger.Info(SubDomainUrlHelper.FormatTrace("api", configKey, organisationId, subDomain, raw, url));
                if (!organisationId.HasValue || organisationId.Value <= 0)
                {
                    LinkTraceLogger.Warn($"PortalLink api key={configKey} was called without an organisation id");
                }
            }
            return url;
        }

        /// <summary>
        /// Forces the organisation-to-subdomain cache to reload on the next call. Call this when
        /// an organisation's subdomain changes, so links reflect the change straight away
        /// instead of waiting out the cache window.
        /// </summary>
        public static void Invalidate()
        {
            lock (SyncLock)
            {
                // Setting the load time to MinValue makes the age check in GetMap fail, forcing a
                // reload on the next call.
                _loadedAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The subdomain assigned to the given organisation, or null if it has none.
        /// </summary>
        private static string GetSubDomain(long organisationId)
        {
            if (organisationId <= 0)
            {
                return null;
            }

            // Ids are narrowed to int to match the map keys; an id above int.MaxValue wraps and
            // will not match the intended organisation.
            return GetMap().TryGetValue((int)organisationId, out var subDomain)
                ? subDomain
                : null;
        }

        private static Dictionary<int, string> GetMap()
        {
            lock (SyncLock)
            {
                // The lifetime is re-read on every call, so a changed SUBDOMAIN_CACHE_SECONDS
                // applies without a restart.
                if (DateTime.UtcNow - _loadedAtUtc <= CacheLifetime())
                {
                    return _subDomainsByOrganisationId;
                }

                try
                {
                    var repo = new OrganisationRepo(AppConfig.Conn("CONNECTION_STRING"));
                    // The async load is waited on synchronously while holding the lock, so
                    // concurrent callers wait for one load instead of each hitting the database.
                    _subDomainsByOrganisationId = repo.GetSubDomainsForActiveOrganisationsAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Never fail an email or notification just because a subdomain lookup failed —
                    // fall back to the plain value. The next caller retries after the cache window.
                    ExceptionLogger.Error(ex, "Failed to load organisation sub domains");
                    // An empty map on failure means links get no subdomain until the next reload.
                    _subDomainsByOrganisationId = new Dictionary<int, string>();
                }

                // The time is stamped even after a failed load, so retries happen only once per
                // cache window, not on every call.
                _loadedAtUtc = DateTime.UtcNow;
                return _subDomainsByOrganisationId;
            }
        }

        /// <summary>
        /// Cache lifetime from SUBDOMAIN_CACHE_SECONDS, falling back to the default when the
        /// setting is missing or not a positive number.
        /// </summary>
        private static TimeSpan CacheLifetime()
        {
            return TimeSpan.FromSeconds(
                int.TryParse(AppConfig.Get("SUBDOMAIN_CACHE_SECONDS"), out var seconds) && seconds > 0
                    ? seconds
                    : DefaultCacheSeconds);
        }
    }
}
