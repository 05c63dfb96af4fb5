/*
 * Handles QR-based training attendance. A scanned payload is matched against the organisation's
 * URL template to recover a user id. That user is then marked present in a training batch or, when
 * the batch admits only nominated participants, recorded as a request that a scanner later accepts
 * or rejects. Every public entry point runs through ExecuteAsync, which turns
 * TrainingAttendanceQrException into a Fail response and any other exception into a logged Error
 * response. WithBatchAsync reads the allowed scan roles and the caller's accessible sites, then
 * validates the batch, runs the operation and commits, all on one MySQL transaction shared through
 * BatchContext.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace IncidentReporter.API.BLL
{
    public class TrainingAttendanceQrBLL
    {
        /// <summary>
        /// Module id whose page-flag entry in organisation preferences holds the scan role list;
        /// ReadRoles skips every other entry.
        /// </summary>
        private const int TrainingRegisterModuleId = 57;
        /// <summary>
        /// Upper bound on one payload match, so a pathological payload stops with a
        /// RegexMatchTimeoutException, which ExecuteAsync reports as an Error response.
        /// </summary>
        private const int QrRegexTimeoutSeconds = 1;
        /// <summary>
        /// Request status strings, compared exactly and case-sensitively with stored statuses in
        /// SetNonNominatedRequest and ProcessDecision.
        /// </summary>
        private const string PendingStatus = "Pending";
        private const string AcceptedStatus = "Accepted";
        private const string RejectedStatus = "Rejected";
        /// <summary>
        /// Key inside the matching page-flag entry whose JSON array lists the role ids allowed to
        /// scan.
        /// </summary>
        private const string ScanRoleFlag = "QrAttendanceScanRoleIds";
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        /// <summary>
        /// Caller; its CurentUserId is the actor for the role and site checks and for every write
        /// and history entry.
        /// </summary>
        private readonly RequestParams _user;

        public TrainingAttendanceQrBLL(string connectionString, RequestParams user)
        {
            _connectionString = connectionString;
            _user = user;
        }

        /// <summary>
        /// Builds the organisation's QR URL template by formatting the configured base-domain
        /// setting with the subdomain ("portal" when it is null) and appending the configured URL
        /// pattern, in which CreateQrPayload and TryParseQrPayload substitute or match {orgId} and
        /// {userId}. Throws a 404 ORGANISATION_NOT_FOUND when the organisation lookup returns null.
        /// </summary>
        public static async Task<string> GetUrlTemplateAsync(
            string connectionString,
            int orgId)
        {
            var organisation = await new OrganisationRepo(connectionString)
                .GetOrgById(orgId);

            if (organisation == null)
            {
                throw new TrainingAttendanceQrException(
                    "ORGANISATION_NOT_FOUND",
                    (int)HttpStatusCode.NotFound);
            }

            return string.Format(
                    ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"],
                    organisation.SubDomain ?? "portal")
                + ConfigurationManager.AppSettings["USER_QR_CODE_URL_PATTERN"];
        }

        /// <summary>
        /// Plain text replacement, e.g. template "x/{orgId}/u/{userId}" with orgId 12 and userId
        /// 345 gives "x/12/u/345"; invariant culture keeps the number text in the form
        /// TryParseQrPayload matches.
        /// </summary>
        public static string CreateQrPayload(
            string urlTemplate,
            int orgId,
            int userId)
        {
            return urlTemplate
                .Replace("{orgId}", orgId.ToString(CultureInfo.InvariantCulture))
                .Replace("{userId}", userId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reverses CreateQrPayload for one organisation: true only when the whole payload equals
        /// the template with this orgId filled in and a positive user id in the {userId} slot.
        /// Blank or overlong payloads and templates lacking either placeholder return false with
        /// userId 0.
        /// </summary>
        private static bool TryParseQrPayload(
            string payload,
            string urlTemplate,
            int orgId,
            out int userId)
        {
            userId = 0;
            if (string.IsNullOrWhiteSpace(payload)
                || payload.Length > ScanTrainingAttendanceQrRequest.MaximumPayloadLength)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(urlTemplate)
                || !urlTemplate.Contains("{userId}")
                || !urlTemplate.Contains("{orgId}"))
            {
                return false;
            }

            // The template, with orgId substituted, is escaped so every other character matches
            // literally; the escaped {userId} is then swapped for a capture of 1 to 10 digits with
            // no leading zero, and \A and \z anchor the whole string. Example: template
            // "a/{orgId}/{userId}" with orgId 7 accepts "a/7/42" (userId 42) but rejects "a/8/42",
            // "a/7/042" and "a/7/42/x".
            var expression = "\\A"
                + Regex.Escape(urlTemplate.Replace(
                    "{orgId}",
                    orgId.ToString(CultureInfo.InvariantCulture)))
                    .Replace(Regex.Escape("{userId}"), "(?<userId>[1-9][0-9]{0,9})")
                + "\\z";
            var match = Regex.Match(
                payload,
                expression,
                RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(QrRegexTimeoutSeconds));

            // A ten-digit capture can exceed int.MaxValue (e.g. 9999999999), in which case
            // int.TryParse fails and the payload is rejected instead of overflowing.
            return match.Success
                && int.TryParse(match.Groups["userId"].Value, out userId)
                && userId > 0;
        }

        /// <summary>
        /// Parses the page flags as a JSON array whose entries are objects or JSON-encoded object
        /// strings. Returns the role ids from the first entry whose mimetoModuleId equals
        /// TrainingRegisterModuleId. An empty list results from blank input, from no matching
        /// entry, or from a matching entry without an array under the scan-role key; malformed JSON
        /// throws.
        /// </summary>
        private static List<int> ReadRoles(string pageFlags)
        {
            if (string.IsNullOrWhiteSpace(pageFlags))
            {
                return new List<int>();
            }

            foreach (var feature in JArray.Parse(pageFlags))
            {
                var flag = feature.Type == JTokenType.String
                    ? JObject.Parse(feature.Value<string>())
                    : feature as JObject;
                if (flag == null
                    || flag.Value<int?>("mimetoModuleId") != TrainingRegisterModuleId)
                {
                    continue;
                }

                // Only the first matching entry is consulted; without a role array there, no roles
                // are granted and later entries are not examined.
                if (!(flag[ScanRoleFlag] is JArray roles))
                {
                    return new List<int>();
                }

                // Drops non-positive ids and duplicates, e.g. [3, 0, 3, 5] yields [3, 5].
                return roles.ToObject<List<int>>()
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
            }

            return new List<int>();
        }

        /// <summary>
        /// Throws 403 when no role is configured, so an organisation without a scan-role list
        /// denies every QR operation before any batch is read.
        /// </summary>
        private async Task<List<int>> GetAllowedRolesAsync(int orgId)
        {
            var preferences = await new OrganisationRepo(_connectionString)
                .GetOrganisationPreferences(orgId);
            var roles = ReadRoles(preferences?.PageFlags);
            if (roles.Count == 0)
            {
                throw new TrainingAttendanceQrException(
                    "QR_ATTENDANCE_ACCESS_DENIED",
                    (int)HttpStatusCode.Forbidden);
            }

            return roles;
        }

        /// <summary>
        /// Single error boundary for the public methods: the operation's result becomes Data, known
        /// failures carry their code and HTTP status into a Fail response, and unexpected ones are
        /// logged and reported only as a generic 500 Error.
        /// </summary>
        private async Task<BaseResponse> ExecuteAsync(Func<Task<object>> operation)
        {
            try
            {
                return new BaseResponse(ResponseStatus.Success)
                {
                    Data = await operation()
                };
            }
            catch (TrainingAttendanceQrException exception)
            {
                return new BaseResponse(ResponseStatus.Fail)
                {
                    Code = exception.Message,
                    Message = exception.Message,
                    HttpStatusCode = exception.HttpStatusCode
                };
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "QR attendance operation failed.");
                return new BaseResponse(ResponseStatus.Error)
                {
                    Message = "QR_ATTENDANCE_FAILED",
                    HttpStatusCode = (int)HttpStatusCode.InternalServerError
                };
            }
        }

        /// <summary>
        /// Roles and accessible sites are read outside the transaction; validation and the
        /// operation then run on one connection and transaction. Commit happens only when both
        /// return, so an exception disposes the transaction uncommitted and its writes and row
        /// locks are dropped. With writable false, read-only calls still reach closed or cancelled
        /// batches.
        /// </summary>
        private async Task<object> WithBatchAsync(
            int orgId,
            int batchId,
            Func<BatchContext, object> operation,
            bool writable)
        {
            var roles = await GetAllowedRolesAsync(orgId);
            var accessibleSites = new IncidentsRepo(_connectionString)
                .GetUserAccessibleSites(orgId, _user.CurentUserId);

            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (var transaction = connection.BeginTransaction())
                {
                    var context = new BatchContext
                    {
                        OrgId = orgId,
                        BatchId = batchId,
                        ActorId = _user.CurentUserId,
                        Repo = new TrainingAttendanceQrRepo(connection),
                        Transaction = transaction
                    };

                    ValidateBatch(context, roles, accessibleSites, writable);
                    // The operation is synchronous and passes context.Transaction to each
                    // repository call, so its writes are part of this commit.
                    var response = operation(context);
                    transaction.Commit();
                    return response;
                }
            }
        }

        /// <summary>
        /// Per-operation state: the ids, the locked batch row that ValidateBatch fills in, and the
        /// repository and transaction every step uses.
        /// </summary>
        private sealed class BatchContext
        {
            public int OrgId { get; set; }

            public int BatchId { get; set; }

            public int ActorId { get; set; }

            public TrainingAttendanceQrBatchDBO Batch { get; set; }

            public TrainingAttendanceQrRepo Repo { get; set; }

            public MySqlTransaction Transaction { get; set; }
        }

        /// <summary>
        /// Checks in order that the caller holds an active allowed role (403), that the batch
        /// exists (404, read for update), that the caller reaches at least one batch site (403),
        /// and, for writes, that the batch is neither Closed nor Cancelled (409).
        /// </summary>
        private void ValidateBatch(
            BatchContext context,
            List<int> roles,
            List<int> accessibleSites,
            bool writable)
        {
            if (!context.Repo.HasActiveScannerRole(
                context.OrgId,
                context.ActorId,
                roles,
                context.Transaction))
            {
                throw new TrainingAttendanceQrException(
                    "QR_ATTENDANCE_ACCESS_DENIED",
                    (int)HttpStatusCode.Forbidden);
            }

            context.Batch = context.Repo.GetBatchForUpdate(
                context.OrgId,
                context.BatchId,
                context.Transaction);
            if (context.Batch == null)
            {
                throw new TrainingAttendanceQrException(
                    "TRAINING_BATCH_NOT_FOUND",
                    (int)HttpStatusCode.NotFound);
            }

            var batchSites = context.Repo.GetBatchSites(
                context.OrgId,
                context.BatchId,
                context.Transaction);
            // With no site rows, the batch's own SiteId stands in; with neither, batchSites stays
            // empty and access is denied.
            if (batchSites.Count == 0 && context.Batch.SiteId.HasValue)
            {
                batchSites.Add(context.Batch.SiteId.Value);
            }

            // A null accessible-site list also denies access.
            if (accessibleSites == null || !batchSites.Any(accessibleSites.Contains))
            {
                throw new TrainingAttendanceQrException(
                    "TRAINING_BATCH_SITE_ACCESS_DENIED",
                    (int)HttpStatusCode.Forbidden);
            }

            if (writable
                && (context.Batch.BatchStatus == CourseBatchStatus.Closed
                    || context.Batch.BatchStatus == CourseBatchStatus.Cancelled))
            {
                throw new TrainingAttendanceQrException(
                    "TRAINING_BATCH_CLOSED",
                    (int)HttpStatusCode.Conflict);
            }
        }

        /// <summary>
        /// Loads the participant user for update; when the lookup returns null the scan or
        /// acceptance fails with 404 QR_PARTICIPANT_NOT_ACTIVE.
        /// </summary>
        private static TrainingAttendanceQrUserDBO RequireActiveUser(
            BatchContext context,
            int userId)
        {
            var user = context.Repo.GetActiveUserForUpdate(
                context.OrgId,
                userId,
                context.Transaction);
            if (user == null)
            {
                throw new TrainingAttendanceQrException(
                    "QR_PARTICIPANT_NOT_ACTIVE",
                    (int)HttpStatusCode.NotFound);
            }

            return user;
        }

        /// <summary>
        /// Sets IsPresent and picks at most one write. No participant row inserts one; a row not
        /// yet Present is updated to Present. An already-present row is a duplicate and is only
        /// flagged additional when the result is additional and the row is not. participant.Id must
        /// be set whenever a row is passed.
        /// </summary>
        private static void MarkPresent(
            BatchContext context,
            TrainingAttendanceQrResult result,
            BatchParticipantsDBO participant)
        {
            result.IsPresent = true;
            result.IsDuplicate = participant != null
                && participant.Attendance == AttendanceEnum.Present;
            if (participant == null)
            {
                context.Repo.AddPresentParticipant(result, context.ActorId, context.Transaction);
            }
            else if (!result.IsDuplicate)
            {
                context.Repo.MarkParticipantPresent(participant.Id.Value, result, context.ActorId, context.Transaction);
            }
            else if (result.IsAdditionalParticipant
                && !participant.IsAdditionalParticipant)
            {
                context.Repo.FlagAdditionalParticipant(participant.Id.Value, result.ActionOn, context.ActorId, context.Transaction);
            }
        }

        /// <summary>
        /// Finds or creates this user's request for the batch: a new request is stored as Pending,
        /// while an existing one keeps its id and status. Outcome becomes Rejected for a rejected
        /// request, PreviouslyAcceptedParticipantRemoved for an accepted one (ProcessScan calls
        /// this only when no participant row exists), and otherwise NonNominatedParticipant.
        /// </summary>
        private static void SetNonNominatedRequest(
            BatchContext context,
            TrainingAttendanceQrResult result)
        {
            var request = context.Repo.GetRequestForUpdate(
                context.OrgId,
                context.BatchId,
                result.ParticipantUserId,
                context.Transaction);
            if (request == null)
            {
                result.RequestStatus = PendingStatus;
                result.RequestId = context.Repo.AddRequest(
                    context.OrgId,
                    result,
                    context.ActorId,
                    context.Transaction);
            }
            else
            {
                result.RequestId = request.Id;
                result.RequestStatus = request.Status;
            }

            result.Outcome = "NonNominatedParticipant";
            if (result.RequestStatus == RejectedStatus)
            {
                result.Outcome = RejectedStatus;
            }
            else if (result.RequestStatus == AcceptedStatus)
            {
                result.Outcome = "PreviouslyAcceptedParticipantRemoved";
            }
        }

        /// <summary>
        /// Stores the whole result and the reason (null for scans) as one JSON object, stamped with
        /// the result's ActionOn time.
        /// </summary>
        private static void AddHistory(
            BatchContext context,
            TrainingAttendanceQrResult result,
            string reason)
        {
            var detail = JsonConvert.SerializeObject(new { result, reason });
            context.Repo.AddHistory(
                context.BatchId,
                detail,
                context.ActorId,
                result.ActionOn,
                context.Transaction);
        }

        /// <summary>
        /// An existing participant is marked present, with AlreadyPresent on a repeat scan. A batch
        /// without TrainingNeedIdentificationId and not created by the System source admits the
        /// user as an additional participant. Otherwise the scan only raises or reports a request
        /// for later decision. Each path that returns writes one history entry.
        /// </summary>
        private static TrainingAttendanceQrResult ProcessScan(
            BatchContext context,
            int userId)
        {
            var user = RequireActiveUser(context, userId);
            var participant = context.Repo.GetParticipantForUpdate(
                context.BatchId,
                userId,
                context.Transaction);
            var result = new TrainingAttendanceQrResult
            {
                BatchId = context.BatchId,
                ParticipantUserId = userId,
                ParticipantName = user.DisplayName,
                ActionOn = DateTime.UtcNow
            };

            if (participant != null)
            {
                result.IsAdditionalParticipant = participant.IsAdditionalParticipant;
                MarkPresent(context, result, participant);
                result.Outcome = result.IsDuplicate ? "AlreadyPresent" : "Present";
            }
            else if (!context.Batch.TrainingNeedIdentificationId.HasValue
                && !string.Equals(
                    context.Batch.CreatedSource,
                    "System",
                    StringComparison.OrdinalIgnoreCase))
            {
                result.IsAdditionalParticipant = true;
                MarkPresent(context, result, null);
                result.Outcome = "AdditionalParticipantPresent";
            }
            else
            {
                SetNonNominatedRequest(context, result);
            }

            AddHistory(context, result, null);
            return result;
        }

        /// <summary>
        /// Checks the payload shape, then tries the organisation's template and, failing that, one
        /// built from the base link setting, each with this orgId, so a code for another
        /// organisation gives 400 INVALID_USER_QR. The decoded user id then goes through
        /// ProcessScan in a writable batch transaction.
        /// </summary>
        public Task<BaseResponse> ScanAsync(
            int orgId,
            int batchId,
            ScanTrainingAttendanceQrRequest request)
        {
            return ExecuteAsync(async () =>
            {
                if (request == null
                    || string.IsNullOrWhiteSpace(request.QrPayload)
                    || request.QrPayload.Length > ScanTrainingAttendanceQrRequest.MaximumPayloadLength)
                {
                    throw new TrainingAttendanceQrException(
                        "INVALID_USER_QR",
                        (int)HttpStatusCode.BadRequest);
                }

                var urlTemplate = await GetUrlTemplateAsync(
                    _connectionString,
                    orgId);
                // Second template for payloads built from the base link setting instead of the
                // subdomain-formatted domain.
                var fallbackUrlTemplate = ConfigurationManager.AppSettings["TELMEVO_BASE_LINK"] + ConfigurationManager.AppSettings["USER_QR_CODE_URL_PATTERN"];
                if (!TryParseQrPayload(
                        request.QrPayload,
                        urlTemplate,
                        orgId,
                        out var participantId)
                    && !TryParseQrPayload(
                        request.QrPayload,
                        fallbackUrlTemplate,
                        orgId,
                        out participantId))
                {
                    throw new TrainingAttendanceQrException(
                        "INVALID_USER_QR",
                        (int)HttpStatusCode.BadRequest);
                }

                return await WithBatchAsync(
                    orgId,
                    batchId,
                    context => ProcessScan(context, participantId),
                    true);
            });
        }

        /// <summary>
        /// Requires an explicit Accept value and a reason no longer than MaximumReasonLength (null
        /// allowed); anything else gives 400 INVALID_QR_DECISION before any database access.
        /// </summary>
        public Task<BaseResponse> DecideAsync(
            int orgId,
            int batchId,
            int requestId,
            DecideTrainingAttendanceQrRequest request)
        {
            return ExecuteAsync(() =>
            {
                if (request == null
                    || request.Accept == null
                    || (request.Reason != null && request.Reason.Length > DecideTrainingAttendanceQrRequest.MaximumReasonLength))
                {
                    throw new TrainingAttendanceQrException(
                        "INVALID_QR_DECISION",
                        (int)HttpStatusCode.BadRequest);
                }

                return WithBatchAsync(
                    orgId,
                    batchId,
                    context => ProcessDecision(context, requestId, request),
                    true);
            });
        }

        /// <summary>
        /// Locks the request by id within this batch; only a Pending request can be decided, so a
        /// second decision gets 409 QR_REQUEST_ALREADY_DECIDED. Accepting requires the user to pass
        /// RequireActiveUser and marks them present as additional, reusing any participant row;
        /// rejecting writes no attendance. Either way the decision and a history entry with the
        /// reason are saved.
        /// </summary>
        private static TrainingAttendanceQrResult ProcessDecision(
            BatchContext context,
            int requestId,
            DecideTrainingAttendanceQrRequest request)
        {
            var pending = context.Repo.GetRequestByIdForUpdate(
                context.OrgId,
                context.BatchId,
                requestId,
                context.Transaction);
            if (pending == null)
            {
                throw new TrainingAttendanceQrException(
                    "QR_REQUEST_NOT_FOUND",
                    (int)HttpStatusCode.NotFound);
            }

            if (pending.Status != PendingStatus)
            {
                throw new TrainingAttendanceQrException(
                    "QR_REQUEST_ALREADY_DECIDED",
                    (int)HttpStatusCode.Conflict);
            }

            var result = new TrainingAttendanceQrResult
            {
                BatchId = context.BatchId,
                ParticipantUserId = pending.ParticipantUserId,
                RequestId = pending.Id,
                ActionOn = DateTime.UtcNow,
                RequestStatus = request.Accept == true
                    ? AcceptedStatus
                    : RejectedStatus,
                Outcome = request.Accept == true
                    ? AcceptedStatus
                    : RejectedStatus
            };

            if (request.Accept == true)
            {
                result.ParticipantName = RequireActiveUser(
                    context,
                    pending.ParticipantUserId).DisplayName;
                var participant = context.Repo.GetParticipantForUpdate(
                    context.BatchId,
                    pending.ParticipantUserId,
                    context.Transaction);
                result.IsAdditionalParticipant = true;
                MarkPresent(context, result, participant);
            }

            context.Repo.UpdateRequestDecision(
                result,
                context.ActorId,
                request.Reason,
                context.Transaction);
            AddHistory(context, result, request.Reason);
            return result;
        }

        /// <summary>
        /// Lists the batch's requests after the same role and site checks; writable false keeps
        /// closed or cancelled batches listable.
        /// </summary>
        public Task<BaseResponse> RequestsAsync(int orgId, int batchId)
        {
            return ExecuteAsync(() => WithBatchAsync(
                orgId,
                batchId,
                context => context.Repo.GetRequests(
                    orgId,
                    batchId,
                    context.Transaction),
                false));
        }
    }
}
