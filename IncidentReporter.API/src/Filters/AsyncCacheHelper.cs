using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.API.Filters
{
    /// <summary>
    /// All entries live in the process-wide MemoryCache.Default, so they are shared across requests
    /// and controllers and are lost when the app domain recycles.
    /// </summary>
    public static class AsyncCacheHelper
    {
        // Singleton MemoryCache instance
        private static readonly MemoryCache _cache = MemoryCache.Default;

        /// <summary>
        /// Builds a cache key for dashboard endpoints using orgId, dashboard name, siteIds, duration and dates
        /// </summary>
        public static string BuildCacheKey(
            int orgId,
            string dashboardName,
            IEnumerable<int> siteIds = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            int? duration = null)
        {
            // Site ids are joined in the order given, so the same sites in a different order
            // produce a different key; an empty list gives an empty segment rather than
            // "AllSites".
            string sitePart = siteIds != null ? string.Join("_", siteIds) : "AllSites";
            // Dates are cut to the day, so two requests differing only in time of day share one
            // entry.
            string fromDatePart = fromDate.HasValue ? fromDate.Value.ToString("yyyyMMdd") : "NoFrom";
            string toDatePart = toDate.HasValue ? toDate.Value.ToString("yyyyMMdd") : "NoTo";
            string durationPart = duration.HasValue ? duration.Value.ToString() : "NoDuration";

            // Combine into a unique key
            return $"{orgId}_{dashboardName}_{sitePart}_{durationPart}_{fromDatePart}_{toDatePart}";
        }

        /// <summary>
        /// Builds a cache key for PTW Reports (Ordered and Contractor) endpoints.
        /// Handles lists of SiteIds and CompanyIds and includes user ID for multi-tenant isolation.
        /// </summary>
        public static string BuildPtwCacheKey(
            int orgId,
            string dashboardName,
            IEnumerable<int> siteIds = null,
            IEnumerable<int?> companyIds = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            int userId = 0)
        {
            // Ids are sorted so the same set in any order maps to one key; null and empty both
            // fall back to ALL_SITES.
            string joinedSiteIds = (siteIds != null && siteIds.Any())
                ? string.Join(",", siteIds.OrderBy(x => x))
                : "ALL_SITES";

            // A null company id sorts as 0 but is written as an empty string in the join.
            string joinedCompanyIds = (companyIds != null && companyIds.Any())
                ? string.Join(",", companyIds.OrderBy(x => x ?? 0))
                : "ALL_COMPANIES";

            string fromDatePart = fromDate.HasValue ? fromDate.Value.ToString("yyyyMMdd") : "NO_FROM";
            string toDatePart = toDate.HasValue ? toDate.Value.ToString("yyyyMMdd") : "NO_TO";

            // 🔥 Build a unique contextual string that includes the user ID for 100% isolation
            var rawString = $"{orgId}_{dashboardName}_{joinedSiteIds}_{joinedCompanyIds}_{fromDatePart}_{toDatePart}_{userId}";

            // Compute a clean SHA1 hash
            using (SHA1 sha1 = SHA1.Create())
            {
                // The hash keeps the key short whatever the length of the id lists, while still
                // varying with every filter value.
                byte[] bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(rawString));
                string hash = BitConverter.ToString(bytes).Replace("-", "");

                // The readable prefix keeps entries for one dashboard, org and user easy to spot;
                // the hash alone decides uniqueness.
                return $"{dashboardName}_{orgId}_{userId}_{hash}";
            }
        }

        /// <summary>
        /// Fetches from cache or executes fetchFunction and caches the result.
        /// </summary>
        public static async Task<T> GetOrSetAsync<T>(
            string cacheKey,
            Func<Task<T>> fetchFunction,
            int ttlMinutes)
        {
            // Check existing cache
            if (_cache.Contains(cacheKey))
            {
                // Contains then Get is not atomic: an entry expiring in between makes Get return
                // null, which casts to default for reference types.
                return (T)_cache.Get(cacheKey);
            }

            // Concurrent misses on the same key each run fetchFunction; the last Set wins.
            var result = await fetchFunction();

            // Store in cache for ttlMinutes
            if (result != null)
                _cache.Set(cacheKey, result,
                    DateTimeOffset.Now.AddMinutes(ttlMinutes));

            return result;
        }
    }
}
