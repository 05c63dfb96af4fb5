/*
 * Works out who each incident is currently waiting on, and builds the data object used to render
 * an incident report. PopulatePendingWithAsync takes a list of incident rows and loads every
 * approver for those incidents in one repository call. For each row it writes a PendingWith text
 * based on the row's status position, its reporter or supervisor, or its open approvers. When the
 * filter asks for items pending with the user, it keeps only the rows that match.
 * ReportPayloadContext is filled field by field and then converted into a report payload through
 * JsReportNormaliser; IncidentContext.ToHistoryEntry turns an audit log row into a history entry
 * for the context's incident.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentManagementBLL : BaseBLL
    {
        private sealed partial class IncidentContext
        {
            /// <summary>
            /// EntityId comes from the context's incidentId, not from the audit row, and both
            /// CommentedByName and CommentedByDisplayName get the row's single CommentedByName
            /// value.
            /// </summary>
            internal IncidentManagementIncidentHistoryDBO ToHistoryEntry(IncidentReporter.DAL.Models.AuditLogHistoryDbo c)
            {
                return new IncidentManagementIncidentHistoryDBO
                {
                    Id = c.Id,
                    EntityId = incidentId,
                    EntityType = IncidentManagementIncidentCommentEntityType.Audit_Log,
                    Comments = c.Comments,
                    CreatedOn = c.CreatedOn,
                    CommentedById = c.CreatedBy,
                    CommentedByName = c.CommentedByName,
                    CommentedByDisplayName = c.CommentedByName,
                    CreatedByPicture = c.CreatedByPicture,
                    Status = c.Status
                };
            }
        }
        /// <summary>
        /// Every field, including incidentContext and its owner, must be set before
        /// BuildReportPayload is called, because the method reads them all without null checks.
        /// </summary>
        private sealed class ReportPayloadContext
        {
            public IncidentManagementIncidentResponseDTO incidentDetails;
            public OrganisationDBO organisation;
            public JToken checksToken;
            public List<IncidentManagementIncidentHistoryDBO> incidentHistory;
            public string timeZoneByOrgId;
            public IncidentManagementExportDBO exportData;
            public IncidentManagementBLL.IncidentContext incidentContext;

            /// <summary>
            /// All work is synchronous; the result is wrapped in an already completed task.
            /// </summary>
            internal Task<JObject> BuildReportPayload()
            {
                // Null strings become empty strings so every metadata key is present as text, and
                // both timestamps use the round-trip "o" format.
                var extra = new JObject
                {
                    ["Id"] = incidentDetails.Id,
                    ["Uid"] = incidentDetails.Uid ?? string.Empty,
                    ["OrganisationId"] = incidentContext.orgId,
                    ["OrganisationName"] = organisation.OrganisationName ?? string.Empty,
                    ["OrganisationBanner"] = organisation.OrganisationBanner ?? string.Empty,
                    ["SiteName"] = incidentDetails.SiteName ?? string.Empty,
                    ["CategoryId"] = incidentDetails.CategoryId,
                    ["CategoryName"] = incidentDetails.CategoryName ?? string.Empty,
                    ["DepartmentName"] = incidentDetails.DepartmentName ?? string.Empty,
                    ["ReportedByName"] = incidentDetails.ReportedByName ?? string.Empty,
                    ["StatusName"] = incidentDetails.StatusName ?? string.Empty,
                    ["AreaName"] = incidentDetails.AreaName ?? string.Empty,
                    ["TreatmentOfInjury"] = incidentDetails.TreatmentOfInjury ?? string.Empty,
                    ["IncidentDescription"] = incidentDetails.IncidentDescription ?? string.Empty,
                    ["CreatedOn"] = incidentDetails.CreatedOn.ToString("o"),
                    ["ModifiedOn"] = incidentDetails.ModifiedOn.ToString("o")
                };
                // No action checks or association names are supplied. The user id-to-name map is
                // built from the incident's ConfigChecks using the owning BLL's connection string.
                var payload = JsReportNormaliser.BuildBasePayload(
                    moduleKey: "Incident Management",
                    metadata: extra,
                    checksToken: checksToken,
                    transitionHistoryToken: InspectionV2JsReportPayloadBuilder.ToToken(incidentHistory),
                    actionChecksToken: null,
                    timeZone: timeZoneByOrgId,
                    userIdNameMap: UserAssociationMapBuilder.BuildForConfigChecksJson(incidentDetails.ConfigChecks, incidentContext.owner._connectionString),
                    associationNameMapByModuleId: null);
                // ExportData is added after the base payload is built, so it is a top-level key,
                // and media URL normalisation runs on the finished object.
                payload["ExportData"] = JToken.FromObject(exportData);
                JsReportNormaliser.NormaliseMediaUrls(payload);
                return Task.FromResult(payload);
            }
        }

        private async Task<List<FIRListResponseDTO>> PopulatePendingWithAsync(FIRListFilterDTO filter, int orgId, List<FIRListResponseDTO> incidents)
        {
            // A null filter behaves like a default filter, so ShowPendingWithMe is off and every
            // row is returned.
            if (filter == null)
            {
                filter = new FIRListFilterDTO();
            }
            // Without ShowPendingWithMe the plain UserId is used. With it, PendingWithUserId wins
            // when set; for example, UserId 5 and PendingWithUserId 9 gives 9, while a null
            // PendingWithUserId falls back to 5.
            int? pendingWithUserId = !filter.ShowPendingWithMe ? filter.UserId : (filter.PendingWithUserId ?? filter.UserId);
            bool showOnlyFirstUser = await GetShowOnlyFirstUserFlagAsync(orgId);
            List<int> incidentIds = incidents.Select(x => Convert.ToInt32(x.Id)).ToList();
            List<IncidentApproverDBO> approvers = await _repo.GetApproversByIncidentIds(incidentIds);
            List<FIRListResponseDTO> result = new List<FIRListResponseDTO>();
            foreach (FIRListResponseDTO incident in incidents)
            {
                bool isPendingWithMe = false;
                // At status position 7 the row waits on its reporter. The reporter match here
                // ignores IsExcludeApproverForPendingWithMeEnabled, and the row skips the final
                // filter below.
                if (incident.FIRStatusPositionId == 7)
                {
                    if (!string.IsNullOrWhiteSpace(incident.ReportedBy))
                    {
                        incident.PendingWith = incident.ReportedBy;
                    }
                    if (filter.ShowPendingWithMe && pendingWithUserId.HasValue && incident.ReportedById == pendingWithUserId.Value)
                    {
                        isPendingWithMe = true;
                    }
                    if (!filter.ShowPendingWithMe || isPendingWithMe)
                    {
                        result.Add(incident);
                    }
                    continue;
                }
                // Skip-investigation rows always get an empty PendingWith and are kept even when
                // ShowPendingWithMe is set.
                if (incident.IsSkipInvestigation)
                {
                    incident.PendingWith = string.Empty;
                    result.Add(incident);
                    continue;
                }
                List<IncidentApproverDBO> incidentApprovers = approvers.Where(x => x.IncidentManagementIncidentId == Convert.ToInt32(incident.Id)).ToList();
                List<string> pendingWithNames = new List<string>();

                //level 0 approval PendingWith checking values
                List<IncidentApproverDBO> levelZeroApprovers = incidentApprovers.Where(x => x.LevelOfApprover == IncidentApproverLevel.LevelOne && x.Status == RecordStatus.Active && !x.IsApproved).ToList();
                // Only active, not yet approved LevelOne approvers count. When any exist, LevelTwo
                // approvers are not consulted at all.
                if (levelZeroApprovers.Any())
                {
                    foreach (IncidentApproverDBO item in levelZeroApprovers)
                    {
                        if (item.UserId.HasValue && item.UserId.GetValueOrDefault() > 0)
                        {
                            pendingWithNames.Add(item.ApproverName);
                            if (!filter.IsExcludeApproverForPendingWithMeEnabled && filter.ShowPendingWithMe && pendingWithUserId.HasValue)
                            {
                                if (item.UserId.Value == pendingWithUserId.Value)
                                {
                                    isPendingWithMe = true;
                                }
                            }
                            // With showOnlyFirstUser set, the loop stops at the first approver
                            // with a user. Role-only entries listed before it are still kept. For
                            // example, [role R, user A, user B] gives "R, A" with the flag and "R,
                            // A, B" without it.
                            if (!showOnlyFirstUser)
                            {
                                continue;
                            }
                            break;
                        }
                        // This is reached only for entries without a positive UserId; a role name
                        // is added when a role is set.
                        if (item.MimetoRoleId > 0)
                        {
                            pendingWithNames.Add(item.MimetoRoleName);
                        }
                    }
                }
                else//level 1 approval PendingWith checking values
                {
                    // LevelTwo approvers are tried in Sequence order, and at most one of them is
                    // chosen.
                    List<IncidentApproverDBO> levelOneApprovers = incidentApprovers.Where(x => x.LevelOfApprover == IncidentApproverLevel.LevelTwo && x.Status == RecordStatus.Active && !x.IsApproved).OrderBy(x => x.Sequence).ToList();
                    IncidentApproverDBO incidentApproverDBO = null;
                    List<int> siteIds = new List<int> { incident.SiteId };

                    foreach (IncidentApproverDBO item2 in levelOneApprovers)
                    {
                        if (item2.UserId.HasValue && item2.UserId.GetValueOrDefault() > 0)
                        {
                            // A user approver is skipped unless they can access the incident's
                            // site. This makes one repository call per candidate until a match is
                            // found.
                            if (!(siteIds != null && siteIds.Any() && _repo.UserHasAccessToSites(item2.UserId.Value, siteIds)))
                            {
                                continue;
                            }
                            incidentApproverDBO = item2;
                            break;
                        }
                        // A role-only entry is chosen immediately, without any site check.
                        if (item2.MimetoRoleId > 0)
                        {
                            incidentApproverDBO = item2;
                            break;
                        }
                    }

                    if (incidentApproverDBO != null)
                    {
                        if (incidentApproverDBO.UserId.HasValue && incidentApproverDBO.UserId.GetValueOrDefault() > 0)
                        {
                            pendingWithNames.Add(incidentApproverDBO.ApproverName);
                            if (!filter.IsExcludeApproverForPendingWithMeEnabled && filter.ShowPendingWithMe && pendingWithUserId.HasValue
                                && incidentApproverDBO.UserId == pendingWithUserId.Value)
                            {
                                isPendingWithMe = true;
                            }
                        }
                        else if (incidentApproverDBO.MimetoRoleId > 0)
                        {
                            pendingWithNames.Add(incidentApproverDBO.MimetoRoleName);
                        }
                    }
                }

                // At status position 1 the row waits on its reporter, or on the supervisor when
                // one is set. The approver names gathered above are not shown, but an earlier
                // approver match still stands unless the supervisor branch overrides it.
                if (incident.FIRStatusPositionId == 1)
                {
                    incident.PendingWith = incident.ReportedBy;
                    if (!filter.IsExcludeApproverForPendingWithMeEnabled && filter.ShowPendingWithMe && pendingWithUserId.HasValue && incident.ReportedById == pendingWithUserId.Value)
                    {
                        isPendingWithMe = true;
                    }
                    if (incident.SupervisorId.HasValue)
                    {
                        // The supervisor's name is looked up through a new UsersRepo for each such
                        // row.
                        incident.PendingWith = new UsersRepo(_connectionString).GetUserNameById(incident.SupervisorId.Value);
                        // Under ShowPendingWithMe, the supervisor decides the result outright. A
                        // mismatch clears any earlier reporter or approver match, and this check
                        // ignores the exclude flag.
                        if (filter.ShowPendingWithMe && pendingWithUserId.HasValue && incident.SupervisorId.Value == pendingWithUserId.Value)
                        {
                            isPendingWithMe = true;
                        }
                        else if (filter.ShowPendingWithMe)
                        {
                            isPendingWithMe = false;
                        }
                    }
                }
                else if (incident.FIRStatusPositionId != 6)
                {
                    incident.PendingWith = string.Join(", ", pendingWithNames);
                }

                // With the exclude flag off and ShowPendingWithMe on, a row is kept only if a user
                // id is known, it matched, and its PendingWith text is not blank. Otherwise every
                // remaining row is kept.
                if (!filter.IsExcludeApproverForPendingWithMeEnabled && filter.ShowPendingWithMe)
                {
                    if (pendingWithUserId.HasValue && isPendingWithMe && !string.IsNullOrWhiteSpace(incident.PendingWith))
                    {
                        result.Add(incident);
                    }
                }
                else
                {
                    result.Add(incident);
                }
            }
            // Rows keep their input order, and their PendingWith values are changed on the same
            // objects that were passed in.
            return result;
        }
    }
}
