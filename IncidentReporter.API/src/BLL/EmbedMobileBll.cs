/*
 * Serves a mobile master dashboard's chart specs, dashboard filters and per-chart data by calling
 * Superset's telmevo endpoints with a guest token. Each public method first runs
 * ResolveAccessAsync, which checks the ids, the signed-in user's status and the dashboard's org
 * access, and returns either a ready denial or an access record. Only then does the method consult
 * the process-wide MemoryCache. On a miss it gets a guest token from GuestTokenAsync, which mints
 * one or reuses a cached one, and then calls Superset. Every cache key carries the user:org scope.
 * When Superset fails, the failure is logged and the caller still gets a 200 with empty or
 * per-slice failed payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using NLog;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Serves chart specs, dashboard filters and chart data for a mobile
    /// master dashboard, fetched from Superset with a guest token.
    /// </summary>
    public class EmbedMobileBll : BaseBLL
    {
        /// <summary>One request may not fan into more charts than this.</summary>
        private const int MaxSlicesPerBatch = 50;

        /// <summary>
        /// The per-slice failure text for three cases: the batch call threw, Superset's reply
        /// lacked the slice, or Ordered found no result for a requested id.
        /// </summary>
        private const string ChartFailedMessage = "Could not load chart";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// MemoryCache.Default is static, so every instance and request in the process shares it;
        /// keeping entries apart relies on each key including access.CacheScope.
        /// </summary>
        private static readonly ObjectCache _cache = MemoryCache.Default;

        private readonly RequestParams _currentUserDetails;
        private readonly DAL.Repositories.EmbedRepo _embedRepo;

        public EmbedMobileBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _embedRepo = new DAL.Repositories.EmbedRepo(connectionString);
        }

        #region GetChartSpecs

        /// <summary>
        /// Returns the cached spec set for this user, org and dashboard if one exists; otherwise it
        /// fetches chart-specs under the metadata timeout, shapes the reply with ToChartSpecs and
        /// caches it for DashboardTtl. A null request or absent id becomes 0, which
        /// ResolveAccessAsync rejects with 400.
        /// </summary>
        public async Task<EmbedMobileResult> GetChartSpecsAsync(int orgId,
            EmbedMasterDashboardRequestDTO request)
        {
            var access = await ResolveAccessAsync(orgId, request?.MasterDashboardId ?? 0).ConfigureAwait(false);
            if (access.Denied != null)
            {
                return access.Denied;
            }

            // For user 7 in org 3 viewing dashboard 12, the key is telmevo:specs:7:3:12.
            string key = "telmevo:specs:" + access.CacheScope + ":" + access.MasterDashboardId;
            // The as-cast yields null both for an absent entry and for a value of another type,
            // and both are treated as a miss.
            var cached = _cache[key] as EmbedChartSpecsResponseDTO;
            if (cached != null)
            {
                return EmbedMobileResult.Ok(cached);
            }

            try
            {
                string token = await GuestTokenAsync(access).ConfigureAwait(false);
                var result = await SupersetClient.Instance.GetAsGuestAsync(
                    "/api/v1/telmevo/dashboard/" + access.EmbedUuid + "/chart-specs",
                    token,
                    SupersetMobileOptions.MetadataTimeout).ConfigureAwait(false);

                var specs = ToChartSpecs(result);
                // Only a successful fetch is cached; the empty fallback below is not stored, so
                // the next call goes back to Superset.
                _cache.Set(key, specs, ExpiresIn(SupersetMobileOptions.DashboardTtl));
                return EmbedMobileResult.Ok(specs);
            }
            catch (Exception ex)
            {
                // An empty chart set is a valid UI state — a dashboard with no charts.
                _logger.Warn(ex, "Chart specs unavailable for master dashboard " + access.MasterDashboardId);
                return EmbedMobileResult.Ok(new EmbedChartSpecsResponseDTO
                {
                    Charts = new List<EmbedChartSpecDTO>(),
                    LabelColors = new Dictionary<string, string>()
                });
            }
        }

        #endregion

        #region GetDashboardFilters

        /// <summary>
        /// Same flow as GetChartSpecsAsync, but it uses the query timeout, caches for FiltersTtl
        /// and returns the raw filter array unshaped.
        /// </summary>
        public async Task<EmbedMobileResult> GetDashboardFiltersAsync(int orgId,
            EmbedMasterDashboardRequestDTO request)
        {
            var access = await ResolveAccessAsync(orgId, request?.MasterDashboardId ?? 0).ConfigureAwait(false);
            if (access.Denied != null)
            {
                return access.Denied;
            }

            string key = "telmevo:filters:" + access.CacheScope + ":" + access.MasterDashboardId;
            var cached = _cache[key] as EmbedDashboardFiltersResponseDTO;
            if (cached != null)
            {
                return EmbedMobileResult.Ok(cached);
            }

            try
            {
                string token = await GuestTokenAsync(access).ConfigureAwait(false);
                var result = await SupersetClient.Instance.GetAsGuestAsync(
                    "/api/v1/telmevo/dashboard/" + access.EmbedUuid + "/dashboard-filters",
                    token,
                    SupersetMobileOptions.QueryTimeout).ConfigureAwait(false);

                // A missing or non-array filters field becomes an empty JArray, and a missing or
                // non-integer dashboard_id becomes 0. A reply that parses but is malformed is
                // therefore still cached as a success.
                var filters = result?["filters"] as JArray;
                var dto = new EmbedDashboardFiltersResponseDTO
                {
                    DashboardId = IntOrZero(result?["dashboard_id"]),
                    Filters = filters ?? new JArray()
                };

                _cache.Set(key, dto, ExpiresIn(SupersetMobileOptions.FiltersTtl));
                return EmbedMobileResult.Ok(dto);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Dashboard filters unavailable for master dashboard " + access.MasterDashboardId);
                // This fallback is not cached, so a transient upstream failure does not stick for
                // FiltersTtl.
                return EmbedMobileResult.Ok(new EmbedDashboardFiltersResponseDTO
                {
                    DashboardId = 0,
                    Filters = new JArray()
                });
            }
        }

        #endregion

        #region GetChartData

        /// <summary>
        /// Answers cached slices locally and fetches only the misses from Superset in one POST. The
        /// result is always keyed by every distinct requested slice id, in request order.
        /// </summary>
        public async Task<EmbedMobileResult> GetChartDataAsync(int orgId, EmbedChartDataRequestDTO request)
        {
            // Duplicates are dropped before the count check, so [4, 4, 9] counts as two slices and
            // the limit of 50 applies to distinct ids.
            var sliceIds = request?.SliceIds == null
                ? new List<int>()
                : request.SliceIds.Distinct().ToList();

            // Unlike the other endpoints, this one rejects a null request or empty id list before
            // access resolution, with the same 400 message.
            if (sliceIds.Count == 0 || sliceIds.Count > MaxSlicesPerBatch)
            {
                return EmbedMobileResult.Fail(HttpStatusCode.BadRequest, "Invalid input Request");
            }

            var access = await ResolveAccessAsync(orgId, request.MasterDashboardId).ConfigureAwait(false);
            if (access.Denied != null)
            {
                return access.Denied;
            }

            // A null WithOptions means every requested slice asks for options; an empty list means
            // none does. The set feeds both the cache key and the body, so one slice with and
            // without options occupies two separate cache entries.
            var withOptions = new HashSet<int>(request.WithOptions ?? sliceIds);
            var results = new Dictionary<string, EmbedChartDataResultDTO>();
            var misses = new List<int>();

            foreach (int sliceId in sliceIds)
            {
                // The key includes the filters, option filters, time range and url params, so the
                // same slice under a different filter set misses.
                var cached = _cache[ChartCacheKey(access, request, sliceId, withOptions)]
                    as EmbedChartDataResultDTO;
                if (cached != null)
                {
                    results[sliceId.ToString()] = cached;
                }
                else
                {
                    misses.Add(sliceId);
                }
            }

            // Everything servable from the cache — no guest token or network
            // round-trip at all.
            if (misses.Count == 0)
            {
                // With no misses, no guest token is needed and Superset is never called.
                return EmbedMobileResult.Ok(Ordered(sliceIds, results));
            }

            try
            {
                string token = await GuestTokenAsync(access).ConfigureAwait(false);

                // Only missed slices are sent, and with_options is narrowed to those misses.
                // Example: the request asks for 4 and 9, 4 is cached, and WithOptions is [4, 9];
                // the body then carries slice_ids [9] and with_options [9].
                var body = new JObject
                {
                    ["slice_ids"] = new JArray(misses),
                    ["filters"] = request.Filters ?? new JArray(),
                    ["option_filters"] = request.OptionFilters ?? new JArray(),
                    ["with_options"] = new JArray(misses.Where(withOptions.Contains))
                };

                // time_range is added only when it is non-blank; otherwise the key is absent from
                // the body altogether.
                if (!string.IsNullOrWhiteSpace(request.TimeRange))
                {
                    body["time_range"] = request.TimeRange;
                }

                var result = await SupersetClient.Instance.PostAsGuestAsync(
                    "/api/v1/telmevo/dashboard/" + access.EmbedUuid + "/chart-data",
                    token,
                    body,
                    SupersetMobileOptions.QueryTimeout).ConfigureAwait(false);

                foreach (int sliceId in misses)
                {
                    // The reply is read as an object keyed by slice id strings; a missing or
                    // non-object entry becomes a failed result rather than being dropped.
                    var entry = result?[sliceId.ToString()] as JObject;
                    var data = entry != null
                        ? new EmbedChartDataResultDTO
                        {
                            Primary = NullIfJsonNull(entry["primary"]),
                            Options = NullIfJsonNull(entry["options"]),
                            Error = NullIfJsonNull(entry["error"])?.ToString()
                        }
                        : EmbedChartDataResultDTO.Failed(ChartFailedMessage);

                    // Entries that carry an error are returned but not cached, so the next request
                    // for that slice retries Superset.
                    if (data.Error == null)
                    {
                        _cache.Set(ChartCacheKey(access, request, sliceId, withOptions), data,
                            ExpiresIn(SupersetMobileOptions.ChartDataTtl));
                    }
                    results[sliceId.ToString()] = data;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Chart data batch failed for master dashboard " + access.MasterDashboardId);
                // Any exception, including a failed token mint, marks every missed slice as
                // failed. Hits already taken from the cache are kept, so a partial batch still
                // returns 200.
                foreach (int sliceId in misses)
                {
                    results[sliceId.ToString()] = EmbedChartDataResultDTO.Failed(ChartFailedMessage);
                }
            }

            return EmbedMobileResult.Ok(Ordered(sliceIds, results));
        }

        #endregion

        #region Resolution

        /// <summary>
        /// Resolves the caller's access to `masterDashboardId` within `orgId`.
        /// <para>
        /// The Superset username is derived solely from the signed-in user,
        /// never from a request body or route parameter.
        /// </para>
        /// <para>
        /// The caller must be active and the dashboard must be accessible in
        /// the requested organisation; any shortfall yields 401.
        /// </para>
        /// </summary>
        private async Task<EmbedMobileAccess> ResolveAccessAsync(int orgId, int masterDashboardId)
        {
            // Non-positive ids return a 400 denial before any database call.
            if (orgId <= 0 || masterDashboardId <= 0)
            {
                return EmbedMobileAccess.Deny(EmbedMobileResult.Fail(HttpStatusCode.BadRequest, "Invalid input Request"));
            }

            int userId = _currentUserDetails.CurentUserId;
            var identity = await _embedRepo.GetUserEmbedIdentityAsync(userId).ConfigureAwait(false);
            // A missing identity, an inactive identity and an inaccessible dashboard all return
            // the same 401 message.
            if (identity == null || identity.Status != DAL.Models.RecordStatus.Active)
            {
                return EmbedMobileAccess.Deny(EmbedMobileResult.Fail(HttpStatusCode.Unauthorized,
                    "You are not part of the requested organisation"));
            }

            string embedUuid = await _embedRepo
                .GetAccessibleDashboardEmbedUuidAsync(orgId, masterDashboardId).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(embedUuid))
            {
                return EmbedMobileAccess.Deny(EmbedMobileResult.Fail(HttpStatusCode.Unauthorized,
                    "You are not part of the requested organisation"));
            }

            // Falls back to the numeric user id when UserUid is blank. This name becomes the guest
            // user's username and first name, and it is passed to EmbedBll.BuildRls together with
            // the org.
            string supersetUsername = !string.IsNullOrWhiteSpace(identity.UserUid)
                ? identity.UserUid
                : userId.ToString();

            // OrgId is part of the cache scope, not just the tenant claim: two
            // orgs may assign the same template, so the (masterDashboardId,
            // embedUuid) pair can be identical across tenants while the data
            // exposed — filters, charts, vocabularies — is tenant-specific.
            return new EmbedMobileAccess
            {
                OrgId = orgId,
                MasterDashboardId = masterDashboardId,
                EmbedUuid = embedUuid,
                SupersetUsername = supersetUsername,
                CacheScope = userId + ":" + orgId
            };
        }

        /// <summary>
        /// The single guest token for a (user, dashboard) pair, reused across
        /// every endpoint. Cached just under its JWT lifetime.
        /// </summary>
        private async Task<string> GuestTokenAsync(EmbedMobileAccess access)
        {
            // The key combines the user:org scope with the embed uuid, so all three endpoints for
            // the same user, org and dashboard share one cached token.
            string cacheKey = "telmevo:token:" + access.CacheScope + ":" + access.EmbedUuid;
            var cached = _cache[cacheKey] as string;
            if (!string.IsNullOrEmpty(cached))
            {
                return cached;
            }

            // The request names one dashboard resource, the embed uuid, and uses the username as
            // the first name with an empty last name.
            var body = new SupersetGuestTokenRequest
            {
                User = new SupersetGuestUser
                {
                    Username = access.SupersetUsername,
                    FirstName = access.SupersetUsername,
                    LastName = string.Empty
                },
                Resources = new List<SupersetGuestResource>
                {
                    new SupersetGuestResource { Type = "dashboard", Id = access.EmbedUuid }
                },
                Rls = EmbedBll.BuildRls(access.SupersetUsername, access.OrgId)
            };

            string token = await SupersetClient.Instance.MintGuestTokenAsync(body).ConfigureAwait(false);
            // An empty token throws here; each caller's catch turns that into its empty or
            // failed-slice fallback.
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("Superset returned no guest token.");
            }

            // The cache lifetime comes from the token's own exp claim through GuestTokenLifetime.
            _cache.Set(cacheKey, token, ExpiresIn(GuestTokenLifetime(token)));
            return token;
        }

        /// <summary>
        /// Caches the chart batch per resolved slice, keyed on the request's
        /// pass-through parameters so two different filter sets do not share
        /// an entry.
        /// </summary>
        private string ChartCacheKey(EmbedMobileAccess access, EmbedChartDataRequestDTO request,
            int sliceId, HashSet<int> withOptions)
        {
            // The anonymous object is serialized as JSON in declaration order, so equal parameters
            // give equal keys. Filters that are equal but listed in a different order produce
            // different keys.
            var extras = new
            {
                request.UrlParams,
                request.Filters,
                OptionFilters = request.OptionFilters,
                request.TimeRange,
                IncludeOptions = withOptions.Contains(sliceId)
            };

            return "telmevo:chart:" + access.CacheScope + ":" + sliceId + ":"
                   + Newtonsoft.Json.JsonConvert.SerializeObject(extras);
        }

        #endregion

        #region Shaping

        /// <summary>
        /// Tolerates missing or wrongly typed fields. Non-object chart entries are skipped,
        /// non-integer ids become 0, non-string names become null, and every chart shares the
        /// top-level dashboard_id.
        /// </summary>
        private static EmbedChartSpecsResponseDTO ToChartSpecs(JToken result)
        {
            int dashboardId = IntOrZero(result?["dashboard_id"]);
            var charts = new List<EmbedChartSpecDTO>();

            var chartList = result?["charts"] as JArray ?? new JArray();
            foreach (var chart in chartList.OfType<JObject>())
            {
                int sliceId = IntOrZero(chart["slice_id"]);
                var formData = chart["form_data"] as JObject;

                charts.Add(new EmbedChartSpecDTO
                {
                    MasterDashboardChartId = sliceId.ToString(),
                    ChartName = StringOrNull(chart["name"]),
                    VizType = StringOrNull(chart["viz_type"]),
                    SliceId = sliceId,
                    QueryContext = formData == null ? null : new JObject { { "form_data", formData } },
                    DatasetId = chart["datasource_id"] != null
                                && chart["datasource_id"].Type == JTokenType.Integer
                        ? (int?)chart["datasource_id"].Value<int>()
                        : null,
                    DashboardId = dashboardId,
                    DatasetColumns = Strings(chart["dataset_columns"]),
                    Colors = Strings(chart["colors"])
                });
            }

            // Only string-valued label colours are kept; numbers, nulls and nested objects are
            // dropped.
            var labelColors = new Dictionary<string, string>();
            var rawLabelColors = result?["label_colors"] as JObject;
            if (rawLabelColors != null)
            {
                foreach (var color in rawLabelColors.Properties())
                {
                    if (color.Value.Type == JTokenType.String)
                    {
                        labelColors[color.Name] = color.Value.ToString();
                    }
                }
            }

            return new EmbedChartSpecsResponseDTO { Charts = charts, LabelColors = labelColors };
        }

        /// <summary>
        /// Keys a payload by slice id and fills every requested id, so the
        /// client can tell "failed to load" apart from "never fetched".
        /// </summary>
        private static Dictionary<string, EmbedChartDataResultDTO> Ordered(
            List<int> sliceIds, Dictionary<string, EmbedChartDataResultDTO> results)
        {
            // Walking sliceIds fixes the dictionary's insertion order to the request order. Any id
            // with no entry in results gets the failed entry.
            var ordered = new Dictionary<string, EmbedChartDataResultDTO>();
            foreach (int id in sliceIds)
            {
                string key = id.ToString();
                ordered[key] = results.ContainsKey(key)
                    ? results[key]
                    : EmbedChartDataResultDTO.Failed(ChartFailedMessage);
            }
            return ordered;
        }

        /// <summary>
        /// Cache lifetime for the guest token — its JWT `exp` minus one minute.
        /// </summary>
        private static TimeSpan GuestTokenLifetime(string token)
        {
            // The one-hour fallback applies when the token is not a three-part JWT, its payload
            // cannot be decoded, or exp is missing or not numeric.
            var fallback = TimeSpan.FromHours(1);
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return fallback;
                }

                // Converts the base64url payload to standard base64 and pads it. A 22-character
                // segment gets (4 - 22 % 4) % 4 = 2 '=' characters; a length that is a multiple of
                // 4 gets none.
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload += new string('=', (4 - payload.Length % 4) % 4);

                var claims = JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                var exp = claims["exp"];
                if (exp == null || (exp.Type != JTokenType.Integer && exp.Type != JTokenType.Float))
                {
                    return fallback;
                }

                // exp is read as seconds since the Unix epoch in UTC.
                var expiry = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(exp.Value<double>());
                // Subtracting one minute keeps a cached token from being handed out right at
                // expiry; with exp ten minutes away, the cache lifetime is nine minutes.
                var lifetime = expiry - DateTime.UtcNow - TimeSpan.FromMinutes(1);
                return lifetime > TimeSpan.Zero ? lifetime : fallback;
            }
            catch (Exception)
            {
                // A token we cannot introspect is still usable — it just reuses
                // the default cache lifetime.
                return fallback;
            }
        }

        private static CacheItemPolicy ExpiresIn(TimeSpan ttl)
        {
            // The expiry is absolute, so reading an entry does not extend its life.
            return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.Add(ttl) };
        }

        /// <summary>
        /// Maps an explicit JSON null to a CLR null, so GetChartDataAsync's Error == null test
        /// treats "error": null as success.
        /// </summary>
        private static JToken NullIfJsonNull(JToken token)
        {
            return token != null && token.Type != JTokenType.Null ? token : null;
        }

        private static int IntOrZero(JToken token)
        {
            // Only Integer tokens count; the string "5" and the float 5.0 both give 0.
            return token != null && token.Type == JTokenType.Integer ? token.Value<int>() : 0;
        }

        private static string StringOrNull(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? token.ToString() : null;
        }

        private static List<string> Strings(JToken token)
        {
            // A non-array token gives an empty list, and non-string items inside an array are
            // skipped.
            var items = token as JArray;
            return items == null
                ? new List<string>()
                : items.Where(item => item.Type == JTokenType.String).Select(item => item.ToString()).ToList();
        }

        #endregion
    }

    /// <summary>
    /// A complete, ready-to-return HTTP response: a status code and a body.
    /// </summary>
    public class EmbedMobileResult
    {
        public HttpStatusCode StatusCode { get; set; }

        public object Body { get; set; }

        public static EmbedMobileResult Ok(object body)
        {
            return new EmbedMobileResult { StatusCode = HttpStatusCode.OK, Body = body };
        }

        /// <summary>
        /// The failure body carries the Fail status name and the message, so a denial from
        /// ResolveAccessAsync can be returned as is.
        /// </summary>
        public static EmbedMobileResult Fail(HttpStatusCode statusCode, string message)
        {
            return new EmbedMobileResult
            {
                StatusCode = statusCode,
                Body = new { ResponseStatus = ResponseStatus.Fail.ToString(), ResponseMessage = message }
            };
        }
    }

    /// <summary>Outcome of resolving the caller's access to a master dashboard.</summary>
    public class EmbedMobileAccess
    {
        public int OrgId { get; set; }
        public int MasterDashboardId { get; set; }
        public string EmbedUuid { get; set; }
        public string SupersetUsername { get; set; }
        public string CacheScope { get; set; }
        /// <summary>
        /// Set only by Deny; the other fields stay unset then. Callers must check this before using
        /// OrgId, EmbedUuid or CacheScope.
        /// </summary>
        public EmbedMobileResult Denied { get; set; }

        public static EmbedMobileAccess Deny(EmbedMobileResult result)
        {
            return new EmbedMobileAccess { Denied = result };
        }
    }
}
