/*
 * Serves the embedded analytics endpoints for an organisation: listing its embed dashboards and
 * its granted dashboard access, granting access to a master dashboard, and minting a Superset
 * guest token. Each public method builds a BaseResponse that starts as Fail. Validation exits set
 * an HTTP code, the end of the method sets Success, and any exception turns it into Error and logs
 * it. Token minting runs in a fixed order: validate the request, load the caller's embed identity,
 * resolve and authorise the embed uuid through EmbedRepo, build the RLS list, then call the shared
 * Superset client. Each instance creates one EmbedRepo and one MySqlConnection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic layer for the embedded analytics (Apache Superset) module.
    /// 
    /// SECURITY CONTRACT:
    ///   - Guest tokens carry an RLS clause binding the viewer to the given org.
    ///   - Users listed in SUPERSET_ADMIN_USER_IDS receive NO RLS clause.
    /// </summary>
    public class EmbedBll : BaseBLL
    {
        /// <summary>
        /// Caller context supplied at construction. Only CurentUserId is read, both to look up the
        /// embed identity and as the fallback Superset username.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly EmbedRepo _embedRepo;
        /// <summary>
        /// Used only to build the OrganisationRepo for the existence check in GetDashboardsAsync.
        /// The embed queries go through _embedRepo, which is given the connection string instead.
        /// </summary>
        private readonly MySqlConnection _conn;

        public EmbedBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _embedRepo = new EmbedRepo(connectionString);
            _conn = new MySqlConnection(connectionString);
        }

        /// <summary>F1 – list the embed dashboards of an organisation.</summary>
        public async Task<BaseResponse> GetDashboardsAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The organisation is checked first, so an unknown orgId answers 404 rather than
                // Success with an empty list.
                OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                List<EmbedDashboardSummaryDTO> dashboards = await _embedRepo.GetDashboardsByOrganisationIdAsync(orgId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Embed dashboards fetched successfully.";
                response.Data = new BaseResponseData()
                {
                    EmbedDashboards = dashboards
                };
            }
            catch (Exception e)
            {
                // An exception from any step, including the organisation lookup, becomes Error
                // with a generic message and no HttpStatusCode.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e);
            }

            return response;
        }

        /// <summary>
        /// F2 – mint a Superset guest token for the current user.
        ///
        /// Supported resource types:
        ///   - ResourceType "master_dashboard": ResourceUuid is the master row ID as a string.
        ///   - ResourceType "wrapper":          ResourceUuid is the wrapper's embed_uuid.
        /// Any other resource type is rejected.
        /// </summary>
        public async Task<BaseResponse> GetGuestTokenAsync(int orgId, EmbedGuestTokenRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // This guard must come first, because ResolveEmbedUuidAsync dereferences
                // ResourceType and ResourceUuid without checking them. Whitespace-only values
                // count as missing, so "  " gives 400.
                if (request == null || string.IsNullOrWhiteSpace(request.ResourceType) || string.IsNullOrWhiteSpace(request.ResourceUuid))
                {
                    response.Message = "Invalid input Request";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Loaded for the signed-in user. It supplies the status checked next and the
                // UserUid used as the Superset username.
                UserEmbedIdentityDTO identity = await _embedRepo.GetUserEmbedIdentityAsync(_currentUserDetails.CurentUserId).ConfigureAwait(false);

                // A missing identity, or any status other than Active, stops here with 401 before
                // any resource lookup is made.
                if (identity == null
                    || identity.Status == null
                    || identity.Status != RecordStatus.Active)
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 401;
                    return response;
                }

                // Resolve the embed uuid:
                //   master_dashboard → ResourceUuid is the master row ID; auth check
                //                      uses GetAccessibleDashboardEmbedUuidAsync(orgId, masterId).
                //   wrapper          → ResourceUuid is the wrapper's embed_uuid; auth check
                //                      uses GetAccessibleWrapperUuidAsync(orgId, uuid).
                // Both produce an embedUuid string that goes into the Superset
                // guest-token call — same code path from there on.
                var embedUuid = await ResolveEmbedUuidAsync(orgId, request).ConfigureAwait(false);
                // Null or empty covers every refusal from the resolver: an unknown type, a
                // non-numeric master id, or a resource not accessible to orgId. All of them return
                // the same 401 message.
                if (string.IsNullOrEmpty(embedUuid))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 401;
                    return response;
                }

                // A blank UserUid falls back to the numeric user id, so user 57 with no UserUid is
                // sent to Superset as "57". The same string is used as first name.
                string supersetUsername = !string.IsNullOrWhiteSpace(identity.UserUid) ? identity.UserUid : _currentUserDetails.CurentUserId.ToString();

                // Rls is computed from this same username. The admin exemption in BuildRls
                // therefore applies only when SUPERSET_ADMIN_USER_IDS lists exactly this string,
                // such as the UserUid when one exists.
                SupersetGuestTokenRequest supersetRequest = new SupersetGuestTokenRequest()
                {
                    User = new SupersetGuestUser()
                    {
                        Username = supersetUsername,
                        FirstName = supersetUsername,
                        LastName = string.Empty
                    },
                    Resources = new List<SupersetGuestResource>()
                    {
                        new SupersetGuestResource()
                        {
                            // Both resource types end up as a Superset dashboard, because both
                            // resolve to an embed uuid.
                            Type = "dashboard",
                            Id = embedUuid
                        }
                    },
                    Rls = BuildRls(supersetUsername, orgId)
                };

                // An empty or null token from the client is reported as Error with no
                // HttpStatusCode.
                string guestToken = await SupersetClient.Instance.MintGuestTokenAsync(supersetRequest).ConfigureAwait(false);
                if (string.IsNullOrEmpty(guestToken))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Guest token issued successfully.";
                // ExpiresAt is computed here from the server clock plus five minutes and formatted
                // with a literal Z; it is not read from the token. ResourceUuid returns the
                // resolved embed uuid, which for master_dashboard differs from the numeric id the
                // client sent.
                response.Data = new EmbedGuestTokenResponseDTO()
                {
                    GuestToken = guestToken,
                    SupersetDomain = AppConfig.Get("SUPERSET_PUBLIC_URL"),
                    ExpiresAt = DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ResourceUuid = embedUuid
                };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e);
            }

            return response;
        }

        /// <summary>
        /// Resolve the request's (ResourceType, ResourceUuid) into the
        /// embed_uuid string that goes into the Superset guest-token call.
        /// Returns null if the caller is not authorized for the requested resource —
        /// the caller responds with a 401 in that case.
        /// </summary>
        private async Task<string> ResolveEmbedUuidAsync(int orgId, EmbedGuestTokenRequestDTO request)
        {
            // The match is case-insensitive, so "Master_Dashboard" also matches. The id must parse
            // as an int: "12" queries master 12 for orgId, while "12a" or "abc" returns null
            // without a DB call.
            if (request.ResourceType.Equals("master_dashboard", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(request.ResourceUuid, out int masterId))
                    return null;
                return await _embedRepo.GetAccessibleDashboardEmbedUuidAsync(orgId, masterId).ConfigureAwait(false);
            }
            // The uuid the client sent is passed through unchanged. Only the repository lookup
            // against orgId decides whether an embed uuid is returned.
            if (request.ResourceType.Equals("wrapper", StringComparison.OrdinalIgnoreCase))
            {
                return await _embedRepo.GetAccessibleWrapperUuidAsync(orgId, request.ResourceUuid).ConfigureAwait(false);
            }
            // Any other resource type falls through to null, which the caller turns into a 401.
            return null;
        }

        /// <summary>
        /// Builds the Row-Level-Security clauses attached to the guest token.
        ///
        /// Fully deterministic, no DB I/O. Users listed in SUPERSET_ADMIN_USER_IDS
        /// get no clause; everyone else is restricted to the given org_id.
        /// </summary>
        internal static List<SupersetRlsClause> BuildRls(string supersetUsername, int orgId)
        {
            // The admin list is read and parsed on every call. Matching is ordinal and exact after
            // trimming, so "Abc" and "abc" are different users.
            if (ParseCsvSet(AppConfig.Get("SUPERSET_ADMIN_USER_IDS")).Contains(supersetUsername))
            {
                // An empty list means the token carries no RLS clause at all.
                return new List<SupersetRlsClause>();
            }

            // orgId is an int, so the interpolated clause holds only its digits; orgId 42 gives
            // "org_id IN (42)".
            return new List<SupersetRlsClause>()
            {
                new SupersetRlsClause($"org_id IN ({orgId})")
            };
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones, so " 7, ,12 " yields
        /// {"7","12"}. A null or blank string yields an empty set, in which case no user is exempt.
        /// </summary>
        private static HashSet<string> ParseCsvSet(string csv)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(csv))
                return result;
            foreach (string token in csv.Split(','))
            {
                string trimmed = token.Trim();
                if (trimmed.Length > 0)
                    result.Add(trimmed);
            }
            return result;
        }

        /// <summary>F3 – list all dashboards the org has been granted access to.</summary>
        public async Task<BaseResponse> GetDashboardAccessAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // There is no organisation existence check here, unlike in GetDashboardsAsync, so
                // the result is whatever the repository returns for orgId.
                List<OrganisationDashboardAccessDTO> access = await _embedRepo.GetDashboardAccessByOrganisationIdAsync(orgId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Dashboard access fetched successfully.";
                response.Data = new BaseResponseData()
                {
                    OrganisationDashboardAccess = access
                };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e);
            }

            return response;
        }

        /// <summary>F4 – grant the org access to a dashboard.</summary>
        public async Task<BaseResponse> GrantDashboardAccessAsync(int orgId, GrantDashboardAccessRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null request or an id of zero or below is rejected with 400 before any DB
                // call.
                if (request == null || request.MasterDashboardId <= 0)
                {
                    response.Message = "Invalid input Request";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Existence is checked before the write, so a missing master dashboard yields 404
                // instead of reaching the grant.
                bool dashboardExists = await _embedRepo.MasterDashboardExistsAsync(request.MasterDashboardId).ConfigureAwait(false);
                if (!dashboardExists)
                {
                    response.Message = "Master dashboard not found by given id.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                await _embedRepo.GrantDashboardAccessAsync(orgId, request.MasterDashboardId).ConfigureAwait(false);

                // A successful grant carries no Data; only Status and Message are set.
                response.Status = ResponseStatus.Success;
                response.Message = "Dashboard access granted successfully.";
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e);
            }

            return response;
        }
    }
}
