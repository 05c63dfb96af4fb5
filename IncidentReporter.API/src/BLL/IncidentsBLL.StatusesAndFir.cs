/*
 * Serves incident-status lists, area dropdowns, extension-approval emails and ticket-to-FIR
 * creation for the incidents business layer. Status lookups pass through ApplyClosedStatusFilter,
 * which reads the organisation's page-flag JSON and removes configured closed statuses unless the
 * current user holds one of the allowed roles. CreateFirBasedOnTicketDetails opens its own MySQL
 * connection and transaction, then calls its helpers in a fixed order: FIR incident row, ticket
 * mapping, checks, approvers, commit, and finally notifications. The checklist helpers turn
 * free-text column names into PascalCase keys and copy each ticket's answers into its
 * AdditionalData dictionary, sharing one case-insensitive name cache.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.UI.WebControls;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using OfficeOpenXml.FormulaParsing.Excel.Functions.Math;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        public async Task<BaseResponse> GetIncidentStatusesByOrgId(int orgId)
        {
            // The response starts as Fail and is switched to Success only after the statuses have
            // been loaded and filtered, so any early return reports failure.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId);
                // An unknown organisation id returns 404 with NOT_FOUND before any status query
                // runs.
                if (org == null)
                {
                    response.ErrorCode = ErrorCode.NOT_FOUND;
                    response.HttpStatusCode = 404;
                    return response;
                }
                var statuses = _repo.GetIncidentStatusesByOrgId(orgId);
                var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
                // Removes entries from the statuses list in place, so the list placed in the
                // response is the filtered one.
                ApplyClosedStatusFilter(orgId, preferences, statuses);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    IncidentOrgStatuses = statuses
                };
            }
            catch (Exception ex)
            {
                // The caller gets a generic message with Error status, and the exception details
                // go only to the log.
                LogError(ex, null, "GetIncidentStatusesByOrgId");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Emails the first user in updatedAssignedUserIds about an approved time extension, using
        /// the incident as loaded by _repo with its assignee list replaced.
        /// </summary>
        public void SendIncidentExtensionApprovedEmail(int incidentId, List<int> updatedAssignedUserIds)
        {
            var incident = _repo.GetIncidentById(incidentId);
            
            //assign already updated user after time extension approval 
            incident.AssignedToUsers = updatedAssignedUserIds;
            GetConvertedTimeZone(incident);
            var userRepo = new UsersRepo(_conn);
            // Only the first id is emailed; with an empty list FirstOrDefault returns 0, and the
            // lookup for that id decides whether the method returns early.
            var user = userRepo.GetUserById(incident.AssignedToUsers.FirstOrDefault());
            if (user == null || string.IsNullOrWhiteSpace(user.Email))
            {
                // No recipient or a blank address ends the method silently, with no error
                // reported.
                return;
            }
            var values = new
            {
                UserName = user.DisplayName,
                IncidentNumber = incident.IncidentUid,
                IncidentStatus = incident.IncidentStatusName,
                IncidentOrg = incident.OrganisationName,
                SiteName = incident.LocationName,
                DivisionName = incident.DivisionName,
                Latitude = incident.Latitude,
                Longitude = incident.Longitude,
                orgId = incident.OrganisationId,
                IncidentId = incident.Id,
                IncidentLink = string.Format(PortalLinkHelper.PortalLink("INCIDENT_VIEW_LINK", incident.OrganisationId),incident.OrganisationId,incident.Id)
            };
            var templateKey = ConfigurationManager.AppSettings["INCIDENT_EXTENSION_APPROVED_EMAIL_TEMPLATE"];
            // The subject comes from app settings with the incident UID substituted into the
            // configured format string.
            var subject = string.Format(ConfigurationManager.AppSettings["INCIDENT_EXTENSION_APPROVED_EMAIL_SUBJECT"],incident.IncidentUid);
            EmailHelper.SendEmail(templateKey, subject, values, user.Email, string.Empty);
        }

        /// <summary>
        /// PageFlags holds a JSON array of objects; a null or blank value, or an empty array,
        /// returns null, and malformed JSON throws from DeserializeObject.
        /// </summary>
        private static ShowClosedStatusToRoles FetchShowClosedStatusToRolesConfiguration(OrganisationPreferences preferences, int ticketModuleId)
        {
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
            {
                return null;
            }

            var pageFlagsArray = JsonConvert.DeserializeObject<List<JObject>>(preferences.PageFlags);
            if (pageFlagsArray == null || !pageFlagsArray.Any())
            {
                return null;
            }

            // Value<int>() throws if an entry's mimetoModuleId is present but not numeric, and the
            // exception propagates to the caller's catch.
            var ticketModuleEntry = pageFlagsArray.FirstOrDefault(x => x["mimetoModuleId"] != null && x["mimetoModuleId"].Value<int>() == ticketModuleId);

            // The closed-status rule lives under the "ShowClosedStatusToRoles" key of the
            // page-flag entry whose mimetoModuleId matches the Tickets module; any other shape of
            // that value yields null, which leaves all statuses visible.
            return ticketModuleEntry?["ShowClosedStatusToRoles"] is JObject config ? config.ToObject<ShowClosedStatusToRoles>() : null;
        }

        /// <summary>
        /// Mutates the caller's list rather than returning a new one; every early return leaves the
        /// list untouched.
        /// </summary>
        private void ApplyClosedStatusFilter(
            int orgId,
            OrganisationPreferences preferences,
            List<IncidentOrgStatusDBO> statuses)
        {
            if (preferences == null || statuses == null)
            {
                return;
            }

            var taltetorRepo = new TaltetorRepo(_connectionString);
            // The Tickets module id is looked up by name on each call and used to pick the
            // matching page-flag entry.
            var ticketModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
            var config = FetchShowClosedStatusToRolesConfiguration(preferences, ticketModuleId);

            // An incomplete rule, with no roles or no status ids, hides nothing, so the filter
            // needs both lists to be non-empty.
            if (config == null || config.MimetoRoleIds == null || !config.MimetoRoleIds.Any() ||
                config.TicketStatusIds == null || !config.TicketStatusIds.Any())
            {
                return;
            }

            var usersRepo = new UsersRepo(_connectionString);
            // If the role lookup returns null, the user counts as holding none of the roles and
            // the filter goes ahead.
            var userRoleIds = usersRepo.GetMimetoRoleIdsByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);

            // Users holding any one of the configured roles keep the closed statuses. For example,
            // with MimetoRoleIds [3, 7] and user roles [7], nothing is removed.
            if (userRoleIds != null && userRoleIds.Intersect(config.MimetoRoleIds).Any())
            {
                return;
            }

            // Example: with TicketStatusIds [5, 9] and a user whose roles miss the configured set,
            // statuses with Id 5 or 9 are dropped and the rest stay in their original order.
            var statusSet = new HashSet<int>(config.TicketStatusIds);
            statuses.RemoveAll(x => statusSet.Contains(x.Id));
        }

        /// <summary>
        /// Returns true only when the organisation setting exists, has AdditionalSettings, and
        /// DisableValidationUsingGeofenceForPwa is set; any missing level counts as validation
        /// enabled.
        /// </summary>
        private bool IsGeofenceValidationDisabled(int orgId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var orgSetting =  organisationRepo.GetOrganisationSettingByOrgId(orgId);
            var additionalSettings = orgSetting?.AdditionalSettings;

            if (additionalSettings == null)
                return false;

            if (!additionalSettings.DisableValidationUsingGeofenceForPwa)
                return false;

            return true;
        }

        public async Task<BaseResponse> GetOrgAreas(int orgId, AreaFilter areaFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced with a default AreaFilter so the repository always
                // receives an object.
                if (areaFilter is null)
                {
                    areaFilter = new AreaFilter();
                }

                // A null result from the repository becomes an empty list, so AreaDropDown is
                // never null on success.
                var listAreaDropdown = await _repo.GetOrgAreas(orgId, areaFilter)
                                           ?? new List<AreaDropDownResponseDto>();
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    AreaDropDown = listAreaDropdown
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrgAreas");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Splits on spaces, drops empty pieces, uppercases the first character of each piece and
        /// joins them; "first aid  kit" becomes "FirstAidKit". Characters after the first keep
        /// their case, and null or whitespace input comes back unchanged.
        /// </summary>
        private static string ConvertToSafePropertyName(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return columnName;
            }

            var parts = columnName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();

            foreach (var part in parts)
            {
                sb.Append(char.ToUpper(part[0]) + part.Substring(1));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns a map from raw column name to property key even when there are no incidents or
        /// checklist answers, so callers can still resolve the organisation's dynamic column names.
        /// </summary>
        private static Dictionary<string, string> AttachChecklistColumns(
            List<IncidentDBO> incidents,
            Dictionary<int, List<TicketChecklistResponseDto>> checklistResponse,
            List<string> orgDynamicColumns)
        {
            // Keys are compared ignoring case, so "Site Check" and "site check" share one entry
            // and one property key.
            var columnNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (orgDynamicColumns == null || !orgDynamicColumns.Any())
            {
                return columnNameCache;
            }

            // Blank column names are skipped, so they never get a cache entry.
            foreach (var column in orgDynamicColumns.Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                var safePropertyName = ConvertToSafePropertyName(column);
                columnNameCache[column] = safePropertyName;
            }

            if (checklistResponse == null || !checklistResponse.Any())
            {
                return columnNameCache;
            }

            if (incidents == null || !incidents.Any())
            {
                return columnNameCache;
            }

            foreach (var incident in incidents)
            {
                // Checklist answers are keyed by ticket id, and the incident id is cast to int to
                // match; incidents with no answers keep AdditionalData as it was.
                if (!checklistResponse.TryGetValue((int)incident.Id, out var columns))
                {
                    continue;
                }

                // AdditionalData is created only for incidents that actually receive checklist
                // values.
                EnsureAdditionalData(incident);
                AddChecklistColumns(incident, columns, columnNameCache);
            }

            return columnNameCache;
        }

        private static void EnsureAdditionalData(IncidentDBO incident)
        {
            if (incident.AdditionalData == null)
            {
                incident.AdditionalData = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Answer columns whose names are not in the organisation list are converted and added to
        /// the shared cache, so the returned map also covers them.
        /// </summary>
        private static void AddChecklistColumns(
            IncidentDBO incident,
            List<TicketChecklistResponseDto> columns,
            Dictionary<string, string> columnNameCache)
        {
            foreach (var column in columns.Where(col => !string.IsNullOrWhiteSpace(col.ColumnName)))
            {
                if (!columnNameCache.TryGetValue(column.ColumnName, out var safeKey))
                {
                    safeKey = ConvertToSafePropertyName(column.ColumnName);
                    columnNameCache[column.ColumnName] = safeKey;
                }

                // Two column names that convert to the same key overwrite each other, and the last
                // answer in the list wins.
                incident.AdditionalData[safeKey] = column.TicketAnswer;
            }
        }

        /// <summary>
        /// Creates a FIR from a ticket inside one transaction; a ticket with a blank description,
        /// an existing FIR mapping, no matching FIR category or no signature roles ends with a
        /// rollback and no rows written.
        /// </summary>
        private async Task CreateFirBasedOnTicketDetails(IncidentDBO incident, TicketShortCodesDTO ticketShortCodes)
        {
            if (string.IsNullOrWhiteSpace(incident.IncidentDescription))
            {
                return;
            }
            using (var conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var transaction = conn.BeginTransaction())
                {
                    bool committed = false;
                    try
                    {
                        // OrganisationId.Value throws when the ticket has no organisation; the
                        // catch below then rolls back and rethrows.
                        var orgId = incident.OrganisationId.Value;
                        var currentUserId = _currentUserDetails.CurentUserId;

                        var repo = new IncidentManagementRepo(conn);

                        // An existing mapping means this ticket already has a FIR, so a second one
                        // is never created for it.
                        var existingFir = await repo.FetchExistingTicketFirMapping((int)incident.Id);
                        if (existingFir != null)
                        {
                            transaction.Rollback();
                            return;
                        }
                        var incidentManagementBLL = new IncidentManagementBLL(_connectionString, _currentUserDetails);
                        var meta = await GetFirMetaDataAsync(incident, orgId, repo).ConfigureAwait(false);
                        if (meta?.FirCategory == null)
                        {
                            transaction.Rollback();
                            return;
                        }
                        var signedRoleIds = ExtractSignatureRoleIds(meta.FirCategory.ConfigurationJson);
                        // A FIR is created only when its category configuration names at least one
                        // signature role to approve it.
                        if (!signedRoleIds.Any())
                        {
                            transaction.Rollback();
                            return;
                        }

                        var context = new FirCreationContext
                        {
                            Incident = incident,
                            TicketShortCodes = ticketShortCodes,
                            FirCategory = meta.FirCategory,
                            FirStatus = meta.FirStatus,
                            OrgId = orgId,
                            CurrentUserId = currentUserId
                        };
                        // The insert returns the record with its new database id, which the
                        // mapping, checks and approvers below all depend on.
                        var record = await InsertIncidentAsync(context, repo, incidentManagementBLL, transaction).ConfigureAwait(false);
                        await MapFirToTicket((int)incident.Id, record.Id, repo, transaction).ConfigureAwait(false);
                        await InsertIncidentChecksAsync(
                                record.Id,
                                meta.FirCategory.ConfigurationJson,
                                currentUserId,
                                repo,
                                transaction
                            ).ConfigureAwait(false);

                        await CreateApproversAsync(record.Id, orgId, incident.LocationId.Value, signedRoleIds, currentUserId, repo, transaction).ConfigureAwait(false);
                        // Notifications go out only after the commit, so they never describe a FIR
                        // that was rolled back. If sending fails after the commit, the rows
                        // remain and the catch does not roll back.
                        transaction.Commit();
                        // Set right after the commit so the catch does not try to roll back a
                        // transaction that has already committed.
                        committed = true;
                        await incidentManagementBLL.SendIncidentStatusUpdateNotificationsAsync(record.Id, orgId).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Every failure is logged and rethrown, so the caller still sees the
                        // exception after the rollback.
                        if (!committed) transaction.Rollback();
                        LogError(ex, null, "CreateFirBasedOnTicketDetails");
                        throw;
                    }
                }
            }
        }

        private async Task InsertIncidentChecksAsync(
            int incidentId,
            string configurationJson,
            int currentUserId,
            IncidentManagementRepo repo,
            MySqlTransaction transaction)
        {
            // The whole category configuration JSON is stored as the check definition for the new
            // FIR, stamped with the current user and UTC time.
            var incidentCheck = new IncidentCheckDBO
            {
                IncidentManagementIncidentId = incidentId,
                ChecksString = configurationJson,
                CreatedBy = currentUserId,
                ModifiedBy = currentUserId,
                Status = RecordStatus.Active,
                CreatedOn = DateTime.UtcNow
            };

            await repo.InsertIncidentChecksAsync(incidentCheck, transaction).ConfigureAwait(false);
        }

        private async Task<IncidentManagementIncidentDBO> InsertIncidentAsync(
            FirCreationContext context,
            IncidentManagementRepo repo,
            IncidentManagementBLL bll,
            MySqlTransaction transaction)
        {

            // The UID combines the ticket's site and organisation short codes with the FIR
            // category's short code.
            var ticketShortCodes = new IncidentShortCodesDTO
            {
                SiteShortCode = context.TicketShortCodes.SiteShortCode,
                OrganisationShortCode = context.TicketShortCodes.OrganisationShortCode,
                CategoryShortCode = context.FirCategory.ShortCode
            };

            string newUid = await bll.GenerateIncidentUidAsync(context.OrgId, ticketShortCodes).ConfigureAwait(false);
            // The FIR's site and reporter are taken from the ticket; LocationId and UserId must be
            // set or .Value throws, while a missing department becomes 0.
            var record = new IncidentManagementIncidentDBO
            {
                Uid = newUid,
                IncidentDateTime = DateTime.UtcNow,
                SiteId = context.Incident.LocationId.Value,
                CategoryId = context.FirCategory.Id,
                DepartmentId = context.Incident.DepartmentId ?? 0,
                IncidentDescription = context.Incident.IncidentDescription,
                OrganisationId = context.OrgId,
                ReportedBy = context.Incident.UserId.Value,
                StatusId = context.FirStatus.Id,
                CreatedBy = context.CurrentUserId,
                ModifiedBy = context.CurrentUserId,
                Status = (int)RecordStatus.Active,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                IsSkipInvestigation = false
            };
            // The id the repository returns is written back onto the record so the caller can link
            // other rows to it.
            record.Id = await repo.InsertIncidentAsync(record, transaction).ConfigureAwait(false);
            
            return record;
        }

        /// <summary>
        /// Returns an empty list for blank JSON or a configuration with no sections; invalid JSON
        /// throws from DeserializeObject.
        /// </summary>
        private static List<int> ExtractSignatureRoleIds(string configurationJson)
        {
            if (string.IsNullOrWhiteSpace(configurationJson))
            {
                return new List<int>();
            }

            var config = JsonConvert.DeserializeObject<IncidentSectionConfiguration>(configurationJson);
            if (config?.Sections != null)
            {
                // Only checks in sections whose type is "signature" (case-insensitive) with a
                // positive SignedMimetoRoleId count. Duplicate role ids are kept and come back in the
                // order they appear in the configuration.
                return config.Sections
                    .Where(s => s.SectionType != null && s.SectionType.Equals("signature", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(s => s.Checks ?? Enumerable.Empty<IncidentSectionCheck>())
                    .Where(c => c.SignatureConfiguration != null && c.SignatureConfiguration.SignedMimetoRoleId > 0)
                    .Select(c => c.SignatureConfiguration.SignedMimetoRoleId)
                    .ToList();
            }

            return new List<int>();

        }

        /// <summary>
        /// Makes one approver row for each signature role that resolves to a user at the
        /// organisation and site; roles with no user are skipped without error.
        /// </summary>
        private async Task CreateApproversAsync(
            int incidentId,
            int orgId,
            int siteId,
            List<int> signedRoleIds,
            int currentUserId,
            IncidentManagementRepo repo,
            MySqlTransaction transaction)
        {
            if (signedRoleIds == null || !signedRoleIds.Any())
            {
                return;
            }
            var context = new
            {
                incidentId,
                currentUserId,
                userRoles = await repo.FetchApproverIdsBasedOnMimetoRoleId(orgId, siteId, signedRoleIds).ConfigureAwait(false),
                sequence = 1
            };

            // Duplicate role ids give duplicate approver rows, each with sequence 1 and
            // ApprovalStatusId 1, in the order of signedRoleIds.
            var approvers = signedRoleIds
                .Where(roleId => context.userRoles.ContainsKey(roleId))
                .Select(roleId => new IncidentApproverDBO
                {
                    UserId = context.userRoles[roleId],
                    ApprovalStatusId = 1,
                    CreatedBy = context.currentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = context.currentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Sequence = context.sequence,
                    IncidentManagementIncidentId = context.incidentId
                }).ToList();

            // Nothing is inserted when no role matched a user, and the FIR still commits without
            // approvers.
            if (approvers.Any())
            {
                await repo.BulkInsertIncidentApproversAsync(approvers, transaction).ConfigureAwait(false);
            }
        }

        private async Task<FirMetaData> GetFirMetaDataAsync(IncidentDBO incident, int orgId, IncidentManagementRepo repo)
        {
            // The FIR category is found from the ticket's division, so DivisionId must be set or
            // .Value throws.
            var firCategory = await repo.FetchFirCategoryByTicketCategory(orgId, incident.DivisionId.Value).ConfigureAwait(false);
            // The FIR starts in the organisation's incident status at position 2.
            var firStatus = await repo.GetIncidentStatusByPosition(2, orgId).ConfigureAwait(false);
            return new FirMetaData
            {
                FirCategory = firCategory,
                FirStatus = firStatus
            };
        }

        private async Task MapFirToTicket(int ticketId, int firId, IncidentManagementRepo repo, MySqlTransaction transaction)
        {
            // Links the ticket to its new FIR; this row is what FetchExistingTicketFirMapping
            // finds on later calls, which stops a second FIR for the same ticket.
            var mapping = new TicketFirMappingDbo
            {
                TicketId = ticketId,
                FirId = firId,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            };
            await repo.MapFirToTicket(mapping, transaction);
        }

    }

}
