using System;
using System.Collections.Generic;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.NotificationSender.Helpers
{
    /// <summary>
    /// Organisation sub-domains: loaded from the database on first use, then cached for a configurable TTL
    /// (default 300 seconds, overridable via the <c>SUBDOMAIN_CACHE_SECONDS</c> setting) so the notification
    /// consumer does not query the database on every message.
    /// </summary>
    public static class SubDomainCache
    {
        /// <summary>
        /// Used when SUBDOMAIN_CACHE_SECONDS is missing, not a number, or not positive.
        /// </summary>
        private const int DefaultLifetimeSeconds = 300;
        private static readonly object SyncLock = new object();
        private static readonly NLog.Logger ExceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        private static Dictionary<int, string> _subDomainsByOrganisationId = new();
        private static DateTime _loadedAtUtc = DateTime.MinValue;

        /// <summary>
        /// Returns the cached sub-domain for <paramref name="organisationId"/>, or null when there is none.
        /// Backed by a TTL-cached snapshot loaded via
        /// <see cref="OrganisationRepo.GetSubDomainsForActiveOrganisationsAsync"/>.
        /// </summary>
        public static string? Get(long organisationId)
        {
            // Ids of zero or less never reach the database. Ids above int.MaxValue wrap in the
            // cast and so will not match.
            if (organisationId <= 0) return null;
            var map = GetMap();
            return map.TryGetValue((int)organisationId, out var subDomain) ? subDomain : null;
        }

        /// <summary>Drops the cached snapshot so the next <see cref="Get"/> call reloads from the database.</summary>
        public static void Invalidate()
        {
            lock (SyncLock)
            {
                _loadedAtUtc = DateTime.MinValue;
            }
        }

        private static Dictionary<int, string> GetMap()
        {
            lock (SyncLock)
            {
                // Invalidate sets the load time to MinValue, which makes this difference exceed
                // any lifetime and forces a reload.
                if (DateTime.UtcNow - _loadedAtUtc <= LifetimeSpan())
                {
                    return _subDomainsByOrganisationId;
                }
                try
                {
                    // Blocks on the async call while holding the lock, so concurrent callers wait
                    // for one load instead of all querying at once.
                    _subDomainsByOrganisationId = new OrganisationRepo(AppConfig.Get("CONNECTION_STRING"))
                        .GetSubDomainsForActiveOrganisationsAsync()
                        .GetAwaiter()
                        .GetResult();
                    _loadedAtUtc = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Error(ex, "Failed to load organisation sub domains");
                    // On failure an empty map is cached for a full lifetime, so lookups return
                    // null until it expires instead of retrying on every message.
                    _subDomainsByOrganisationId = new Dictionary<int, string>();
                    _loadedAtUtc = DateTime.UtcNow;
                }
                return _subDomainsByOrganisationId;
            }
        }

        private static TimeSpan LifetimeSpan()
        {
            // The setting is read on every lookup, so a change takes effect without a restart.
            if (!int.TryParse(AppConfig.Get("SUBDOMAIN_CACHE_SECONDS"), out int seconds) || seconds <= 0)
            {
                seconds = DefaultLifetimeSeconds;
            }
            return TimeSpan.FromSeconds(seconds);
        }
    }
}
