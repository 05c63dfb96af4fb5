/*
 * Holds the steps CreateIncident runs, plus several controller routes. The validators write an
 * IncidentErrors message into the shared response and return false or null, so the caller only has
 * to return that response. The other steps change the IncidentDBO in place (DivisionId, UserId,
 * OwnerId, defaults), so each step relies on what the earlier ones set. GenerateTicketUidAsync
 * builds UIDs from a page-flag format, while ScheduleIncidentEscalations and
 * SendImmediateNotifications write escalation crons and publish events through NsqHelper.
 * UpdateIncident reads a ticket JSON, changes the status and adds assignees inside a transaction,
 * then writes the history and sends notifications. The OSHA methods fill EPPlus worksheets from
 * ticket rows.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using MySql.Data.MySqlClient;
using OfficeOpenXml;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The steps of ticket creation (CreateIncident, ImportIncidents) and the other members the
    /// IncidentsBLL parts and IncidentsController call.
    /// </summary>
    public partial class IncidentsBLL
    {
        #region Ticket creation steps

        /// <summary>
        /// A ticket needs a category (division id or name) and a site; coordinates, when given, must be
        /// valid. The reporting user is the ticket's user, else the signed-in user.
        /// </summary>
        private bool ValidateIncidentFields(IncidentDBO incident, BaseResponse response, out int reportingUserId)
        {
            // The out parameter must be assigned on every path; each false return leaves it at 0.
            reportingUserId = 0;
            if (incident == null)
            {
                response.Message = IncidentErrors["MISSING_MANDATORY_VALUES"];
                return false;
            }
            // Needs either a DivisionId or a non-blank DivisionName, and always a LocationId.
            if ((incident.DivisionId == null && string.IsNullOrWhiteSpace(incident.DivisionName)) || incident.LocationId == null)
            {
                response.Message = IncidentErrors["MISSING_MANDATORY_VALUES"];
                return false;
            }
            // The bounds are inclusive: a latitude of 90 or a longitude of -180 passes, while 90.5
            // fails. Null coordinates skip the check.
            if ((incident.Latitude != null && (incident.Latitude < -90 || incident.Latitude > 90)) ||
                (incident.Longitude != null && (incident.Longitude < -180 || incident.Longitude > 180)))
            {
                response.Message = IncidentErrors["INVALID_LATITUDE/LONGITUDE"];
                return false;
            }
            int orgId = incident.OrganisationId ?? _currentUserDetails.OrgId;
            // The site must belong to the ticket's organisation, or to the signed-in user's when
            // none is given. A site of another organisation fails as INVALID_SITE.
            if (new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, incident.LocationId.Value) == null)
            {
                response.Message = IncidentErrors["INVALID_SITE"];
                return false;
            }
            reportingUserId = incident.UserId ?? _currentUserDetails.CurentUserId;
            return true;
        }

        /// <summary>
        /// The ticket's category (division) of its organisation, by id or else by name; null with the
        /// error message when there is none.
        /// </summary>
        private DivisionDBO GetAndValidateDivision(IncidentDBO incident, BaseResponse response)
        {
            int orgId = incident.OrganisationId ?? _currentUserDetails.OrgId;
            // An id takes precedence over a name. The name is trimmed first, so " Fire " is looked
            // up as "Fire".
            var division = incident.DivisionId != null
                ? _divisionRepo.GetDivisionById(incident.DivisionId.Value)
                : _divisionRepo.GetDivisionByName(orgId, incident.DivisionName.Trim());
            // A category found by id can belong to any organisation, so one with a different
            // OrganisationId is rejected. A category whose OrganisationId is null is accepted for
            // every organisation.
            if (division == null || division.Id == null || (division.OrganisationId != null && division.OrganisationId != orgId))
            {
                response.Message = IncidentErrors["INVALID_DIVISION"];
                response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return null;
            }
            // Written back so later steps and the insert have the id even when only a name was
            // sent.
            incident.DivisionId = division.Id;
            return division;
        }

        /// <summary>
        /// An assignee named on the ticket must be a user.
        /// </summary>
        private bool ValidateAndSetAssignment(IncidentDBO incident, BaseResponse response)
        {
            var usersRepo = new UsersRepo(_connectionString);
            var assignees = new List<int>();
            if (incident.AssignedToID != null)
                assignees.Add(incident.AssignedToID.Value);
            if (incident.AssignedToUsers != null)
                assignees.AddRange(incident.AssignedToUsers);
            // Each assignee is looked up one by one, and Any stops at the first unknown id. An
            // empty list passes.
            if (assignees.Any(id => usersRepo.GetUserById(id) == null))
            {
                response.Message = IncidentErrors["INVALID_USER"];
                return false;
            }
            return true;
        }

        /// <summary>
        /// The reporting user becomes the ticket's user and, unless set, its owner.
        /// </summary>
        private void CreateOrGetReportingUser(IncidentDBO incident, int reportingUserId)
        {
            // UserId is always overwritten, while an OwnerId the caller supplied is kept.
            incident.UserId = reportingUserId;
            incident.OwnerId = incident.OwnerId ?? reportingUserId;
        }

        /// <summary>
        /// Fills what the caller left out: the open status, the site's name, the category's escalation,
        /// not anonymous, created now.
        /// </summary>
        private void ApplyDefaultsToIncident(IncidentDBO incident, DivisionDBO division)
        {
            incident.IncidentStatus = incident.IncidentStatus ?? IncidentStatus.Open;
            incident.AnonymouslyReported = incident.AnonymouslyReported ?? false;
            // Escalation defaults to on only when the category's EscalateAfter is above 0; null or
            // 0 gives false. A value the caller set is kept either way.
            incident.CanEscalated = incident.CanEscalated ?? (division.EscalateAfter != null && division.EscalateAfter > 0);
            if (string.IsNullOrWhiteSpace(incident.Location))
            {
                // The site name is looked up only when Location is blank. A site that is no longer
                // found leaves Location null.
                var site = new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId((int)incident.OrganisationId, incident.LocationId.Value);
                incident.Location = site?.LocationName;
            }
            incident.IncidentCreatedOn = incident.IncidentCreatedOn ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Builds a ticket UID from the organisation's "TicketUIDFormatOptions" page flag (the attributes
        /// joined by the separator, then the next five-digit serial). Without a format a random UID not yet
        /// in use is taken.
        /// </summary>
        public async Task<string> GenerateTicketUidAsync(int orgId, TicketShortCodesDTO shortCodes)
        {
            var preferences = await new OrganisationRepo(_connectionString).GetOrganisationPreferences(orgId);
            // Null preferences or blank PageFlags count as no entries, so the random-UID branch is
            // taken.
            var pageFlags = string.IsNullOrWhiteSpace(preferences?.PageFlags)
                ? new List<Dictionary<string, object>>()
                : JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var uidFormatObject = pageFlags.FirstOrDefault(p => p.ContainsKey("TicketUIDFormatOptions"));
            if (uidFormatObject == null)
            {
                string randomUid;
                // Draws random UIDs until VerifyWhetherIncidentUIDExists reports one that is
                // unused.
                do
                {
                    randomUid = RandomGenerationHelper.GenerateRandomUID();
                }
                while (_repo.VerifyWhetherIncidentUIDExists(randomUid));
                return randomUid;
            }

            // The flag's value must be a nested JSON object; anything else gives null and the
            // throw below. CreateIncident's catch turns that into an Error response.
            var formatOptions = (uidFormatObject["TicketUIDFormatOptions"] as JObject)?.ToObject<TicketUIDFormatOptions>();
            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
                throw new InvalidOperationException("Invalid Ticket UID format configuration.");

            var separator = formatOptions.Separator ?? "/";
            var optional = formatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attr in formatOptions.Attributes)
            {
                // SiteShortCode is dropped only when it is listed as optional and the site's short
                // code is empty. No other optional attribute is ever dropped.
                if (optional.Contains(attr) && attr == nameof(TicketUidAttribute.SiteShortCode) && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;
                switch (attr)
                {
                    // Adds no part at this point: the serial is always appended last, wherever it
                    // appears in Attributes.
                    case nameof(TicketUidAttribute.FiveDigitSerialNumber): break;
                    case nameof(TicketUidAttribute.OrganisationShortCode): parts.Add(shortCodes.OrganisationShortCode); break;
                    case nameof(TicketUidAttribute.SiteShortCode): parts.Add(shortCodes.SiteShortCode); break;
                    case nameof(TicketUidAttribute.TicketCategoryShortCode): parts.Add(shortCodes.TicketCategoryShortCode); break;
                    // Uses the last two digits of the current UTC year.
                    case nameof(TicketUidAttribute.CurrentYear): parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); break;
                    case nameof(TicketUidAttribute.T_SSC): parts.Add("T"); break;
                    default: throw new InvalidOperationException($"Unknown Ticket UID attribute: {attr}");
                }
            }

            // For example, with separator "/" and short codes "AB" and "S1", the prefix is
            // "AB/S1/". Existing "AB/S1/00007" and "AB/S1/00012" give serial 13 and the UID
            // "AB/S1/00013". A UID whose remainder after the prefix is not a number, such as
            // "AB/S1/X/00001", is ignored.
            var prefix = string.Join(separator, parts) + separator;
            var serials = new List<int>();
            foreach (var uid in await _repo.GetExistingTicketUids(orgId))
            {
                if (uid != null && uid.StartsWith(prefix) && int.TryParse(uid.Substring(prefix.Length), out int serial))
                    serials.Add(serial);
            }
            // "D5" pads to five digits (7 becomes "00007"); past 99999 the serial just grows
            // wider.
            parts.Add((serials.Any() ? serials.Max() + 1 : 1).ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Stores the ticket row and returns its id.
        /// </summary>
        private long PersistIncidentRecord(IncidentDBO incident)
        {
            return _repo.CreateIncident(incident);
        }

        /// <summary>
        /// The ticket's assignees (the single assignee and the list), each once.
        /// </summary>
        private void AssignUsersToIncident(IncidentDBO incident)
        {
            var assignees = new List<int>();
            if (incident.AssignedToID != null)
                assignees.Add(incident.AssignedToID.Value);
            if (incident.AssignedToUsers != null)
                assignees.AddRange(incident.AssignedToUsers);
            // Duplicates go here: AssignedToID 7 with AssignedToUsers [7, 9] gives rows for 7 and
            // 9 only. An empty list writes nothing.
            assignees = assignees.Distinct().ToList();
            if (!assignees.Any())
                return;

            // Every row is stamped with the signed-in user as creator and modifier, and Status
            // Active.
            _repo.AssignIncidentsToUsers(assignees.Select(userId => new IncidentUserDBO
            {
                IncidentId = incident.Id,
                AssignedTo = userId,
                Status = (int)RecordStatus.Active,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId
            }).ToList());
        }

        /// <summary>
        /// Links the assets named on the ticket.
        /// </summary>
        private void AttachAssetsToIncident(IncidentDBO incident)
        {
            if (incident.Assets == null)
                return;
            // A repeated asset id is linked once, and a null list links nothing.
            foreach (var assetId in incident.Assets.Distinct())
                _repo.AddIncidentAssets(assetId, incident.Id);
        }

        /// <summary>
        /// Stores the checklist answers submitted with the ticket.
        /// </summary>
        private void SaveCheckListResponses(IncidentDBO incident)
        {
            if (incident.CheckListData == null || !incident.CheckListData.Any())
                return;
            // Each answer is stamped with the new ticket id before the bulk save, so this must run
            // after incident.Id is set.
            foreach (var item in incident.CheckListData)
                item.IncidentId = incident.Id;
            _divisionRepo.CreateCheckListResponse(incident.CheckListData);
        }

        /// <summary>
        /// For a ticket that can escalate, one escalation cron per later escalation level of its
        /// category, due that long after now.
        /// </summary>
        public void ScheduleIncidentEscalations(IncidentDBO incident, DivisionDBO division)
        {
            // Only an explicit true schedules; null and false both skip. ApplyDefaultsToIncident
            // normally fills this value.
            if (incident.CanEscalated != true)
                return;
            // Writes one Escalation cron per level row returned for the category, copying its
            // NotificationTime as given.
            foreach (var level in _repo.GetEscalationCronLevels((int)division.Id))
            {
                _repo.InsertEscaltedCron(new CronDiffDBO
                {
                    EscalatedMasterId = level.EscalatedMasterId,
                    NotificationTime = level.NotificationTime
                }, (int)incident.Id, EscalateType.Escalation);
            }
        }

        /// <summary>
        /// Queues the new-ticket notification and, for the category's immediate recipients, one
        /// immediate escalation event (push, e-mail when nothing is attached, WhatsApp, SMS).
        /// </summary>
        public void SendImmediateNotifications(IncidentDBO incident, DivisionDBO division, int filesCount)
        {
            // The new-ticket event is queued every time, even when no immediate recipients exist.
            AddNewIncidentEventToQueue(incident.Id, filesCount);

            int divisionId = (int)division.Id;
            var channels = new List<KeyValuePair<string, List<CronInfo>>>
            {
                new KeyValuePair<string, List<CronInfo>>("Push", _repo.GetImmediateNotifDetails(divisionId, (int)EscalateNotificationType.push_notification)),
                new KeyValuePair<string, List<CronInfo>>("Email", filesCount == 0 ? _repo.GetImmediateNotifDetails(divisionId, (int)EscalateNotificationType.email) : new List<CronInfo>()),
                new KeyValuePair<string, List<CronInfo>>("Whatsapp", _repo.GetImmediateNotifDetails(divisionId, (int)EscalateNotificationType.whats_app)),
                new KeyValuePair<string, List<CronInfo>>("SMS", _repo.GetImmediateNotifDetails(divisionId, (int)EscalateNotificationType.sms))
            };
            // No escalation event is sent when all four channels are empty.
            if (channels.All(c => !c.Value.Any()))
                return;

            var immediateEvent = new Event(Events.ESCALATE_NOTIFICATION.ToString());
            foreach (var channel in channels)
                immediateEvent.Add("CronCount" + channel.Key, channel.Value.Count);
            immediateEvent.Add("IsImmediate", "Yes");
            foreach (var channel in channels)
            {
                // Keys are numbered from 1 within each channel, so two push crons give
                // IncidentID1Push and IncidentID2Push.
                for (int i = 0; i < channel.Value.Count; i++)
                {
                    var cron = channel.Value[i];
                    // Each cron is inserted as Immediate, and its id goes into the event so the
                    // consumer can match the event to the row.
                    int cronId = _repo.InsertEscaltedCron(new CronDiffDBO { EscalatedMasterId = cron.EscalatedMasterId, NotificationTime = cron.NotificationTime }, (int)incident.Id, EscalateType.Immediate);
                    immediateEvent.Add("IncidentID" + (i + 1) + channel.Key, incident.Id);
                    immediateEvent.Add("IncidentUID" + (i + 1) + channel.Key, incident.IncidentUid);
                    // E-mail entries carry the joined UserIds of the escalation row; the other
                    // channels carry the single UserId.
                    immediateEvent.Add("UserID" + (i + 1) + channel.Key, channel.Key == "Email" ? (object)cron.UserIds : cron.UserId);
                    immediateEvent.Add("EscalateCronID" + (i + 1) + channel.Key, cronId);
                    immediateEvent.Add("EscalateCronType" + (i + 1) + channel.Key, EscalateType.Immediate.ToString());
                }
            }
            NsqHelper.AddToNSQ(immediateEvent, ConfigurationManager.AppSettings["ESCALATE_NOTIFICATION_TOPIC_NAME"], true);
        }

        /// <summary>
        /// When the organisation has an active integration, queues the new ticket for it.
        /// </summary>
        private void EnqueueIntegrationEvent(long incidentId)
        {
            var integrations = new IntegrationsRepo(_conn).GetIntegrations(new List<int> { _currentUserDetails.OrgId });
            // Only the first integration returned for the signed-in organisation is checked;
            // anything but Active sends nothing.
            if (integrations == null || !integrations.Any() || integrations[0].Status != RecordStatus.Active)
                return;
            var integrationEvent = new Event(Events.NEW_INCIDENT.ToString());
            integrationEvent.Add("IncidentID", incidentId);
            NsqHelper.AddToNSQ(integrationEvent, ConfigurationManager.AppSettings["DYNAMICS_INTEGRATION_TOPIC_NAME"], false, _currentUserDetails.OrgId);
        }

        #endregion

        #region Routes of IncidentsController

        /// <summary>
        /// PUT Organisations/{orgId}/Incidents/{incidentId}: the form's "Request" (a ticket) changes the
        /// ticket's status (by its status id), its assignees and comments; the history, activities, the
        /// linked task and the resolution notification follow.
        /// </summary>
        public async Task<BaseResponse> UpdateIncident(int orgId, int incidentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The ticket JSON is read from the form field "Request". When that field is empty,
                // the whole body is re-read from position 0, because it may already have been
                // consumed.
                var requestText = HttpContext.Current?.Request.Form.Get("Request");
                if (string.IsNullOrWhiteSpace(requestText) && HttpContext.Current != null)
                {
                    HttpContext.Current.Request.InputStream.Position = 0;
                    requestText = new StreamReader(HttpContext.Current.Request.InputStream).ReadToEnd();
                }
                var request = string.IsNullOrWhiteSpace(requestText) ? null : JsonConvert.DeserializeObject<IncidentDBO>(requestText);
                if (request == null)
                {
                    response.Message = "Request is required.";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    return response;
                }

                var existing = _repo.GetIncidentById(incidentId);
                // The ticket must exist, belong to the route's organisation and be active;
                // otherwise the route returns 404.
                if (existing == null || existing.OrganisationId != orgId || existing.Status != RecordStatus.Active)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Ticket not found for given id.";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }

                var statuses = _repo.GetIncidentStatusesByOrgId(orgId);
                // A status id of 0 means the status is left unchanged. Any other id must match one
                // of the organisation's statuses, or the route returns 400.
                var newStatus = request.IncidentStatusId != 0 ? statuses.FirstOrDefault(st => st.Id == request.IncidentStatusId) : null;
                if (request.IncidentStatusId != 0 && newStatus == null)
                {
                    response.Message = "No Status found for given Id";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                var previousAssignees = _repo.GetIncidentAssignees(incidentId).Select(a => a.AssignedTo).Distinct().ToList();
                var requestedAssignees = new List<int>();
                if (request.AssignedToID != null) requestedAssignees.Add(request.AssignedToID.Value);
                if (request.AssignedToUsers != null) requestedAssignees.AddRange(request.AssignedToUsers);
                // Assignees are only ever added here. Previous [3, 5] and requested [5, 8] give
                // usersToAdd [8], and 3 is not removed.
                var usersToAdd = requestedAssignees.Distinct().Except(previousAssignees).ToList();

                IncidentStatus? incidentStatus = existing.IncidentStatus;
                if (newStatus != null)
                {
                    existing.IncidentStatusId = newStatus.Id;
                    existing.IncidentStatusPosition = newStatus.Position;
                    // The position becomes the IncidentStatus only when the enum defines it. A
                    // position with no matching member keeps the old IncidentStatus while the
                    // status id still changes.
                    incidentStatus = Enum.IsDefined(typeof(IncidentStatus), newStatus.Position) ? (IncidentStatus?)newStatus.Position : existing.IncidentStatus;
                    existing.IncidentStatus = incidentStatus;
                    if (newStatus.Position == (int)IncidentStatus.Resolved)
                        existing.ResolvedById = userId;
                }
                if (usersToAdd.Any())
                    existing.AssignedOn = DateTime.UtcNow;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // Read again for its ResolvedOn and as the snapshot that CreateIncidentHistory
                // compares with.
                var previous = _repo.GetIncidentById(incidentId);
                _repo.UpdateIncidentStatusAndAssignedTo(incidentId, previous.ResolvedOn, existing);
                if (usersToAdd.Any())
                {
                    existing.AssignedToUsers = usersToAdd;
                    // AssignedToID is cleared so AssignUsersToIncident inserts only the new
                    // assignees, not the single assignee again.
                    existing.AssignedToID = null;
                    AssignUsersToIncident(existing);
                }
                int ticketModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Tickets");
                // Gets the open transaction, so the status change of the linked task commits or
                // rolls back with the ticket.
                await UpdateAssociatedTaskStatus(existing, orgId, ticketModuleId, transaction);
                transaction.Commit();
                transaction = null;

                // The history and notifications come after the commit, so a failure from here
                // returns Error although the update is already saved.
                _repo.CreateIncidentHistory(new IncidentHistoryDBO
                {
                    IncidentId = incidentId,
                    Comments = request.Comments,
                    IncidentUpdateComments = request.Comments,
                    IncidentStatus = incidentStatus,
                    IncidentStatusId = existing.IncidentStatusId,
                    Created = DateTime.UtcNow,
                    Modified = DateTime.UtcNow,
                    CreatedBy = userId.ToString(),
                    ModifiedBy = userId.ToString()
                });
                CreateIncidentHistory(usersToAdd, previous, incidentStatus, orgId, incidentId, userId, request.Comments);

                // The resolution event goes to the owner only when an owner is set.
                if (newStatus != null && newStatus.Position == (int)IncidentStatus.Resolved && existing.OwnerId != null)
                    AddNewIncidentResolutionEventToQueue(existing.OwnerId.Value, incidentId);
                if (newStatus != null && (newStatus.Position == (int)IncidentStatus.Resolved || newStatus.Position == (int)IncidentStatus.Closed))
                    SendStatusUpdateNotification(incidentId);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { Incident = _repo.GetIncidentById(incidentId) };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateIncident));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// The images of a site of the organisation.
        /// </summary>
        public BaseResponse GetSiteImages(int orgId, int siteId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Checks the site first, so an unknown site or one belonging to another
                // organisation returns 404 before any images are read.
                if (_repo.GetLocationByOrgIdAndId(orgId, siteId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }
                response.Data = _repo.GetSiteImages(orgId, siteId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetSiteImages));
                response.Status = ResponseStatus.Error;
                response.Message = ErrorConstants.SiteImagesNotFound;
            }
            return response;
        }

        /// <summary>
        /// The tasks linked to a ticket of the organisation.
        /// </summary>
        public async Task<BaseResponse> GetIncidentAssociatedTasks(int orgId, int incidentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetIncidentAssociatedTasksAsync(orgId, incidentId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetIncidentAssociatedTasks));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// A camera (vision) asset raises a ticket: the asset's site and category, its description, the
        /// asset linked.
        /// </summary>
        public async Task<BaseResponse> RaiseWebhookIncident(string assetUid, string incidentDescription)
        {
            // These failures carry a message but no HttpStatusCode.
            if (string.IsNullOrWhiteSpace(assetUid))
                return new BaseResponse(ResponseStatus.Fail) { Message = "assetUid is required." };

            var asset = new LorviRioRepo(_connectionString).GetTelmevoAssetDetails(assetUid);
            if (asset == null)
                return new BaseResponse(ResponseStatus.Fail) { Message = "No asset found for given assetUid." };

            // Passes only the site, category, description and asset. CreateIncident fills the
            // rest: the reporter becomes the signed-in user, and assignees come from the
            // organisation defaults if any exist.
            return await CreateIncident(new IncidentDBO
            {
                OrganisationId = asset.OrganisationId,
                LocationId = asset.SiteId,
                DivisionId = asset.DivisionId,
                IncidentDescription = incidentDescription,
                Assets = new List<int> { asset.AssetId }
            });
        }

        /// <summary>
        /// Fills the OSHA 301 workbook (INCIDENTS_EXCEL_OSHA_301_TEMPLATE) for one ticket and returns its
        /// path.
        /// </summary>
        public BaseResponse ExportOSHA301Excel(int incidentId)
        {
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var incident = _repo.GetIncidentById(incidentId);
                if (incident == null)
                {
                    result.Message = "Ticket not found for given id.";
                    return result;
                }
                var checkLists = _repo.GetCheckListsByIncidentId(incidentId) ?? new List<CheckListDetails>();
                // The owner's display name is preferred for the employee; when no owner is set,
                // ReportedBy is used.
                var owner = incident.OwnerId != null ? new UsersRepo(_conn).GetUserById(incident.OwnerId.Value) : null;
                using (var excelPackage = new ExcelPackage(new FileInfo(HttpContext.Current.Server.MapPath(Path.Combine("~", ConfigurationManager.AppSettings["INCIDENTS_EXCEL_OSHA_301_TEMPLATE"])))))
                {
                    var sheet = excelPackage.Workbook.Worksheets[0];
                    // Labels go in column 1 and values in column 2, starting at row 2. Checklist
                    // pairs follow the five fixed rows, so three answers fill rows 7 to 9.
                    int row = 2;
                    sheet.Cells[row, 1].Value = "Case number"; sheet.Cells[row++, 2].Value = incident.IncidentUid;
                    sheet.Cells[row, 1].Value = "Employee"; sheet.Cells[row++, 2].Value = owner?.DisplayName ?? incident.ReportedBy;
                    sheet.Cells[row, 1].Value = "Date of injury or illness"; sheet.Cells[row++, 2].Value = (incident.IncidentDateTime ?? incident.CreatedOn)?.ToString("yyyy-MM-dd");
                    sheet.Cells[row, 1].Value = "Where did the event occur"; sheet.Cells[row++, 2].Value = incident.LocationName ?? incident.Location;
                    sheet.Cells[row, 1].Value = "What happened"; sheet.Cells[row++, 2].Value = incident.IncidentDescription;
                    foreach (var item in checkLists)
                    {
                        sheet.Cells[row, 1].Value = item.Question;
                        sheet.Cells[row++, 2].Value = item.Answer;
                    }

                    // The file name carries a UTC timestamp in the format
                    // EXPORTED_FILE_DATE_FORMAT. The same relative path is used on disk, for the
                    // upload and in the response.
                    string excelRelativePath = Path.Combine(ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"],
                        string.Format("Osha_301_form_{0}.xlsx", DateTime.UtcNow.ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"])));
                    string physicalPath = HttpContext.Current.Server.MapPath(Path.Combine("~", excelRelativePath));
                    // Creates the exports folder when it does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(physicalPath));
                    excelPackage.SaveAs(new FileInfo(physicalPath));
                    AttachmentsHelper.UploadFileToS3(physicalPath, excelRelativePath);
                    result.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = excelRelativePath } };
                    result.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportOSHA301Excel));
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }
            return result;
        }

        /// <summary>
        /// OSHA 300 log: one row per ticket from the "divisionStartIndex" row (case number, employee,
        /// date, site, description); counts the injuries and records the organisation's owner, name and
        /// address for the 300A summary.
        /// </summary>
        private void FillForm300(ExcelWorksheet sheet, List<IncidentDBO> incidents, Dictionary<string, object> occurrenceData)
        {
            // The caller seeds the start row and the int counters "injuryCount", "totalCount" and
            // "orgOwnerID". The same dictionary is then passed to FillForm300A, so this must run
            // first.
            int row = (int)occurrenceData["divisionStartIndex"];
            foreach (var incident in incidents)
            {
                sheet.Cells[row, 1].Value = incident.IncidentUid;
                sheet.Cells[row, 2].Value = incident.DisplayName ?? incident.ReportedBy;
                sheet.Cells[row, 3].Value = (incident.IncidentDateTime ?? incident.CreatedOn)?.ToString("MM/dd/yyyy");
                sheet.Cells[row, 4].Value = incident.LocationName ?? incident.Location;
                sheet.Cells[row, 5].Value = incident.IncidentDescription;
                row++;
                // Every ticket is counted as an injury as well as in the total.
                occurrenceData["injuryCount"] = (int)occurrenceData["injuryCount"] + 1;
                occurrenceData["totalCount"] = (int)occurrenceData["totalCount"] + 1;
                // The organisation details are taken from the first ticket, while "orgOwnerID" is
                // still 0.
                if ((int)occurrenceData["orgOwnerID"] == 0)
                {
                    occurrenceData["orgOwnerID"] = incident.OrgOwnerId;
                    occurrenceData["organisationName"] = incident.OrganisationName ?? string.Empty;
                    occurrenceData["orgAddress"] = incident.OrgAddress ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// OSHA 300A summary: the establishment, the period and the counts gathered by FillForm300.
        /// </summary>
        private void FillForm300A(ExcelWorksheet sheet, OSHAExcelFilter filter, Dictionary<string, object> occurrenceData)
        {
            int row = 2;
            sheet.Cells[row, 1].Value = "Establishment"; sheet.Cells[row++, 2].Value = occurrenceData["organisationName"];
            sheet.Cells[row, 1].Value = "Address"; sheet.Cells[row++, 2].Value = occurrenceData["orgAddress"];
            sheet.Cells[row, 1].Value = "From"; sheet.Cells[row++, 2].Value = filter.FromDate.ToString("MM/dd/yyyy");
            sheet.Cells[row, 1].Value = "To"; sheet.Cells[row++, 2].Value = filter.ToDate.ToString("MM/dd/yyyy");
            // Each key must already be in the dictionary. Apart from "injuryCount" and
            // "totalCount", FillForm300 leaves these counts as the caller seeded them.
            foreach (var key in new[] { "injuryCount", "skinDisorderCount", "respiratoryCondition", "poisoning", "hearingLoss", "others", "totalCount" })
            {
                sheet.Cells[row, 1].Value = key;
                sheet.Cells[row++, 2].Value = occurrenceData[key];
            }
        }

        /// <summary>
        /// The QR code image a site's attendance is marked with (the site link with action=attendance).
        /// </summary>
        public string GenerateSiteAttendanceQrCodeImage(int incidentLocationId, int orgId)
        {
            // Uses the site QR image with "&action=attendance" appended to its link.
            return GenerateSiteQrCodeImage(incidentLocationId, orgId, "&action=attendance");
        }

        #endregion
    }
}
