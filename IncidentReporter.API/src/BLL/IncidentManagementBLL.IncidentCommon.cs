/*
 * Holds the state that the other IncidentManagementBLL parts share, and the helpers they call when
 * incidents are checked, numbered, audited and announced. The constructor ties one
 * MySqlConnection, and an IncidentManagementRepo on it, to the given connection string, and keeps
 * the caller's RequestParams as the source of the acting user. The audit, validation and
 * notification helpers instead build fresh repositories from the connection string, so their reads
 * and writes run outside any transaction held on _conn. UID generation combines organisation
 * preferences with the UIDs already stored to pick the next serial. The notification helper turns
 * a stored status name into a queue event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The state of IncidentManagementBLL (incident management incidents, the FIRs) and the members its
    /// parts and callers use: the incident UID, the request check, the audit row and the status
    /// notifications.
    /// </summary>
    public partial class IncidentManagementBLL : BaseBLL
    {
        private readonly IncidentManagementRepo _repo;
        /// <summary>
        /// One connection per instance, shared with _repo. UpdateInvestigation opens it, runs its
        /// transaction on it and closes it in finally, so calls on the same instance must not
        /// overlap.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly string _connectionString;
        /// <summary>
        /// Source of the acting user. CurentUserId stamps CreatedBy, ModifiedBy and comment
        /// authors, and CurrentOrgId scopes the category rename.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public IncidentManagementBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new IncidentManagementRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        private sealed partial class IncidentContext
        {
            public int incidentId;
            public int orgId;
            public IncidentManagementBLL owner;
        }

        /// <summary>
        /// Builds the incident UID from the organisation's "IncidentManagementIncidentUIDFormatOptions" page
        /// flag: the configured attributes joined by the separator (default "/"), then the next five-digit
        /// serial for that prefix.
        /// </summary>
        public async Task<string> GenerateIncidentUidAsync(int orgId, IncidentShortCodesDTO shortCodes)
        {
            // A missing preferences row or a null PageFlags is read as an empty list, which leads
            // to the not-found exception below.
            var preferences = await new OrganisationRepo(_connectionString).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences?.PageFlags ?? "[]")
                            ?? new List<Dictionary<string, object>>();
            // PageFlags is a JSON array of objects; the first object holding the UID key wins and
            // later ones are ignored.
            var uidConfig = pageFlags.FirstOrDefault(d => d.ContainsKey("IncidentManagementIncidentUIDFormatOptions"));
            if (uidConfig == null)
                throw new InvalidOperationException(ErrorConstants.IncidentManagementIncidentUIDFormatOptionsNotFound);

            // The value must be a JSON object; any other shape gives null and the invalid-format
            // exception.
            var uidFormat = (uidConfig["IncidentManagementIncidentUIDFormatOptions"] as JObject)?.ToObject<IncidentManagementIncidentUIDFormatOptions>();
            if (uidFormat == null || uidFormat.Attributes == null || !uidFormat.Attributes.Any())
                throw new InvalidOperationException(ErrorConstants.InvalidIncidentManagementIncidentUIDFormat);

            var separator = uidFormat.Separator ?? "/";
            var optional = uidFormat.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            // Parts follow the order of Attributes. FiveDigitSerialNumber adds nothing here
            // because the serial is always appended last, wherever it appears in the list.
            foreach (var attr in uidFormat.Attributes)
            {
                // Only SiteShortCode may be dropped, and only when it is both listed as optional
                // and empty. Other empty codes are still added, giving an empty segment such as
                // AB//00001.
                if (optional.Contains(attr) && attr == nameof(IncidentManagementIncidentUidAttribute.SiteShortCode) && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;
                switch (attr)
                {
                    case nameof(IncidentManagementIncidentUidAttribute.FiveDigitSerialNumber):
                        break;
                    case nameof(IncidentManagementIncidentUidAttribute.OrganisationShortCode):
                        parts.Add(shortCodes.OrganisationShortCode); break;
                    case nameof(IncidentManagementIncidentUidAttribute.SiteShortCode):
                        parts.Add(shortCodes.SiteShortCode); break;
                    case nameof(IncidentManagementIncidentUidAttribute.CategoryShortCode):
                        parts.Add(shortCodes.CategoryShortCode); break;
                    case nameof(IncidentManagementIncidentUidAttribute.CurrentYear):
                        // Keeps the last two digits of the UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); break;
                    case nameof(IncidentManagementIncidentUidAttribute.IMF_SSC):
                        parts.Add("IMF"); break;
                    default:
                        throw new InvalidOperationException($"Unknown attribute in UID format: {attr}");
                }
            }

            // The prefix ends with the separator so that AB/CT/ does not match AB/CTX/00004.
            // Example: existing AB/CT/00007 and AB/CT/00012 give serials 7 and 12, so the new UID
            // is AB/CT/00013. With no match it would be AB/CT/00001.
            var prefix = string.Join(separator, parts) + separator;
            var serials = new List<int>();
            foreach (var uid in await _repo.GetExistingIncidentUids(orgId).ConfigureAwait(false))
            {
                // UIDs with another prefix, or with a non-numeric remainder after the prefix, are
                // skipped.
                if (uid.StartsWith(prefix) && int.TryParse(uid.Substring(prefix.Length), out int serial))
                    serials.Add(serial);
            }
            // D5 pads to at least five digits; serials above 99999 keep all their digits.
            parts.Add((serials.Any() ? serials.Max() + 1 : 1).ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Checks a new incident's required fields and that its site, category and status belong to the
        /// organisation. Error with a message on the first failure, else Success.
        /// </summary>
        private async Task<BaseResponse> ValidateIncidentRequestAsync(int orgId, IncidentManagementIncidentRequest request)
        {
            // Starts as Error so each early return only needs a message; only the final return
            // reports Success.
            var response = new BaseResponse(ResponseStatus.Error);
            if (request == null)
            {
                response.Message = "Request is required.";
                return response;
            }
            if (!request.SiteId.HasValue || !request.CategoryId.HasValue || !request.IncidentDateTime.HasValue || !request.ReportedBy.HasValue)
            {
                response.Message = "Site, category, incident date and reported by are required.";
                return response;
            }
            // This lookup is synchronous and uses its own IncidentsRepo built from the connection
            // string.
            if (new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, request.SiteId.Value) == null)
            {
                response.Message = "Site not found for given id.";
                return response;
            }
            if (await _repo.GetIncidentCategoryById(orgId, request.CategoryId.Value).ConfigureAwait(false) == null)
            {
                response.Message = "Incident category not found for given id.";
                return response;
            }
            // The status lookup takes the status id before orgId, the reverse of the category
            // lookup above.
            if (await _repo.GetIncidentStatusById(request.StatusId, orgId).ConfigureAwait(false) == null)
            {
                response.Message = "No Status found for given Id";
                return response;
            }
            return new BaseResponse(ResponseStatus.Success);
        }

        /// <summary>
        /// Logs the change and, when it yields a comment, writes it to the incident's history.
        /// </summary>
        private async Task LogAuditAsync(int incidentId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            int userId = _currentUserDetails.CurentUserId;
            // The user name is looked up so the audit entry and its generated comment can name who
            // made the change.
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);
            var auditHelper = new AuditLogHelper();
            var audit = await auditHelper.LogAuditAsync(incidentId, entityType, changeType, oldValue, newValue, new AuditLogUser(userId, userName));
            string comment = auditHelper.GenerateAuditComment(audit);
            // A blank or empty comment means nothing is written to the incident history, though
            // the audit call above has already run.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                // The comment is stored through a new repository on the connection string, against
                // the incident, with the acting user as author.
                await new IncidentManagementRepo(_connectionString).AddIncidentManagementIncidentComment(new IncidentManagementIncidentHistoryDBO
                {
                    EntityId = incidentId,
                    EntityType = IncidentManagementIncidentCommentEntityType.IncidentManagementIncident,
                    Comments = comment,
                    CommentedById = userId
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Hands the notification of the incident's current status to the queue (NOTIFICATIONS_TOPIC_NAME):
        /// submitted, validated, FIR released, investigation in progress or reverted. A draft sends nothing.
        /// </summary>
        public async Task SendIncidentStatusUpdateNotificationsAsync(int incidentId, int orgId, IncidentManagementIncidentRequest request = null)
        {
            // Returns without sending when the incident is not found or comes back with Id 0.
            var details = await new IncidentManagementRepo(_connectionString).GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            if (details == null || details.Id == 0)
                return;

            var status = await new IncidentManagementRepo(_connectionString).GetIncidentStatusById(details.StatusId, orgId).ConfigureAwait(false);
            // The status row's Name is parsed case-insensitively into the enum; a name that
            // matches no member also sends nothing.
            if (status == null || !Enum.TryParse(status.Name, true, out IncidentManagementStatusEnum statusName))
                return;

            Events eventName;
            switch (statusName)
            {
                case IncidentManagementStatusEnum.Submit: eventName = Events.INCIDENT_SUBMITTED_NOTIFICATION; break;
                case IncidentManagementStatusEnum.Validated: eventName = Events.INCIDENT_VALIDATED_NOTIFICATION; break;
                case IncidentManagementStatusEnum.FIRReleased: eventName = Events.INCIDENT_FIRRELEASED_NOTIFICATION; break;
                case IncidentManagementStatusEnum.InvestigationInProgress: eventName = Events.INCIDENT_INVESTIGATION_INPROGRESS_NOTIFICATION; break;
                case IncidentManagementStatusEnum.Revert: eventName = Events.INCIDENT_REVERTED_NOTIFICATION; break;
                default: return;
            }

            var currentUserName = new UsersRepo(_connectionString).GetUserNameById(_currentUserDetails.CurentUserId);
            var nsqEvent = new Event(eventName.ToString());
            // UserId is the incident's reporter, while PreviousApproverName is the acting user's
            // name, or empty when the lookup gives null.
            nsqEvent.Add("UserId", details.ReportedById.ToString());
            nsqEvent.Add("IncidentId", incidentId.ToString());
            nsqEvent.Add("OrgId", orgId.ToString());
            nsqEvent.Add("PreviousApproverName", currentUserName ?? string.Empty);
            // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting, and the event is
            // handed to NsqHelper together with the organisation id.
            NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true, orgId);
        }
    }
}
