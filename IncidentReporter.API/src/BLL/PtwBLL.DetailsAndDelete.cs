/*
 * Permit-to-work business operations: audit entries for creating and updating a permit
 * configuration, a bulk insert of company users, lookups of a user's active permits and of an
 * organisation's shift timings, stats filter checks, a cascading soft delete, and live/pending
 * counts by status. It also fills display fields on permit detail records and resolves who an
 * abandoned permit is pending with. All methods share the connection, repository and current-user
 * details held on the class. Public request methods validate the organisation first and return a
 * BaseResponse whose status starts as Fail and changes only on success or error. The static
 * Populate helpers run together per permit from PopulateAllFlowModifierName.
 */
using AngleSharp.Dom;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Ptw;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Being async void, callers cannot await or observe this method, so every exception is
        /// caught and logged inside it. It builds a create snapshot from the request and writes it
        /// as a PtwSetup audit entry for the new configuration id.
        /// </summary>
        public async void SendAuditForPtwSetup(PtwConfigurationRequest request, int ptwConfigId)
        {
            try
            {
            var sites = new IncidentsRepo(_conn).GetSiteNamesBySiteIds(request.SiteIds);
            // This clears JobType on the caller's own request object so it is left out of the
            // audit payload; the caller sees the null afterwards.
            request.PtwConfig.JobType = null;
            // Site names are joined with a comma and space, so sites named North and South become
            // "North, South".
            var auditCreatedDTO = new AuditLogPtwSetupDTO
            {
                Sites = string.Join(", ", sites),
                TypeOfPermitName = request.JobTypeName,
                Sections = request.PtwConfig,
            };
            var userId = _currentUserDetails.CurentUserId;
            // The module id is looked up by its display name on every call, so the audit depends
            // on a module with exactly this name existing.
            var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Permit to work");
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);
            await new AuditLogHelper().LogGenericAuditAsync(
            new LogGenericAuditRequest
            {
                ModuleId = moduleId,
                EntityId = ptwConfigId,
                EntityTypeEnum = AuditLogEntityType.PtwSetup,
                ChangeType = AuditLogChangeType.Create,
                OldValue = null,
                NewValue = auditCreatedDTO,
                UserId = userId,
                OrganisationId = _currentUserDetails.OrgId,
                ChangedByName = userName
            },
            null);
            }
            catch (Exception ex)
            {
                // Errors are only logged; the configuration save that triggered the audit is not
                // affected.
                LogError(ex, null, nameof(SendAuditForPtwSetup));
            }
        }

        /// <summary>
        /// Writes an Update audit with an old and a new snapshot of the same shape, so the two can
        /// be compared field by field. Like the create audit it is async void and swallows its own
        /// errors.
        /// </summary>
        public async void SendPtwSetupUpdateLog(PtwConfigurationRequest request, PtwConfigJson existingPtwConfig, List<int> existingSiteIds, int ptwConfigId)
        {
            try
            {

            var incidentsRepo = new IncidentsRepo(_conn);
            var sites = incidentsRepo.GetSiteNamesBySiteIds(request.SiteIds);
            var existingSites = incidentsRepo.GetSiteNamesBySiteIds(existingSiteIds);
            // Both the incoming and the stored configuration objects lose their JobType here, so
            // neither snapshot carries it and both passed objects are changed.
            request.PtwConfig.JobType = null;
            existingPtwConfig.JobType = null;
            var auditNewInfo = new AuditLogPtwSetupDTO
            {
                Sites = string.Join(", ", sites),
                TypeOfPermitName = request.JobTypeName,
                Sections = request.PtwConfig,
            };
            // The old permit type name comes from the stored configuration, while the new one
            // comes from the request's JobTypeName.
            var auditOldInfo = new AuditLogPtwSetupDTO
            {
                Sites = string.Join(", ", existingSites),
                TypeOfPermitName = existingPtwConfig.TypeOfPermitName,
                Sections = existingPtwConfig,
            };

            var userId = _currentUserDetails.CurentUserId;
            var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Permit to work");
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);
            await new AuditLogHelper().LogGenericAuditAsync(
            new LogGenericAuditRequest
            {
                ModuleId = moduleId,
                EntityId = ptwConfigId,
                EntityTypeEnum = AuditLogEntityType.PtwSetup,
                ChangeType = AuditLogChangeType.Update,
                OldValue = auditOldInfo,
                NewValue = auditNewInfo,
                UserId = userId,
                OrganisationId = _currentUserDetails.OrgId,
                ChangedByName = userName
            },
            null);
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(SendPtwSetupUpdateLog));
            }
        }

        /// <summary>
        /// Maps each company user DTO to a LIVE record stamped with the current user and the UTC
        /// time, then writes all of them in one bulk call inside the caller's transaction. An empty
        /// input list still reaches the bulk call with an empty list.
        /// </summary>
        private async Task InsertPtwCompanyUsers(int permitId, int orgId,
        List<CompanyUsersDTO> ptwCompanyUsersList, MySqlTransaction transaction)
        {
            var companyUsers = new List<PtwCompanyUserDBO>();
            foreach (var user in ptwCompanyUsersList)
            {
                var ptwCompanyUser = new PtwCompanyUserDBO
                {
                    PtwId = permitId,
                    CompanyName = user.CompanyName,
                    UserEmail = user.UserEmail,
                    OrganisationId = orgId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    Status = RecordStatus.LIVE
                };
                companyUsers.Add(ptwCompanyUser);
            }
            await _repo.InsertPtwCompanyUsersBulkAsync(companyUsers, transaction);
        }

        /// <summary>
        /// Checks that the organisation exists (404 if not) and that the user belongs to it, then
        /// returns the repository's active permit data. A null result or a count of zero still
        /// counts as Success.
        /// </summary>
        public async Task<BaseResponse> GetActivePtwByUserAsync(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationId = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisationId == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var isUserValid = new UsersRepo(_conn);
                // A null result means the user is not linked to the organisation or is inactive;
                // this path returns Fail without an HTTP status code.
                int? userExists = isUserValid.CheckUserByOrgIdUserId(orgId, userId);
                if (userExists == null)
                {
                    response.Message = "User is not associated with the organisation or is inactive.";
                    return response;
                }

                // Call repo method to get active PTW count
                var activePtwData = _repo.GetActivePtwByUser(orgId, userId);
                // When data is null, Data is set to null and only the message tells the caller
                // nothing was found.
                if (activePtwData == null || activePtwData.ActivePtwCount == 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = activePtwData;
                    response.Message = "No active PTW found for the given user.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Data = activePtwData;
            }
            catch (Exception ex)
            {
                // The caller gets a generic message; the exception details go only to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetActivePtwByUserAsync));
            }
            return response; // Return the final response
        }

        /// <summary>
        /// Returns the organisation's shift timings after confirming the organisation exists. A
        /// missing organisation here gives Error with 404, whereas the other lookups leave the
        /// status at Fail.
        /// </summary>
        public async Task<BaseResponse> GetPtwShiftTimingsByOrganisationAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var shiftTimings = await _repo.GetPtwShiftTimingsByOrganisationAsync(orgId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                // Wrapping the list in an anonymous object makes the payload an object with a
                // shiftTimings property, not a bare list.
                response.Data = new { shiftTimings };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // Unlike GetActivePtwByUserAsync, the raw exception message is returned to the
                // caller.
                response.Message = ex.Message;
                LogError(ex, null, nameof(GetPtwShiftTimingsByOrganisationAsync));
            }
            return response; // Return the final response
        }

        /// <summary>
        /// Returns false with a message when the organisation is missing or the date range is
        /// reversed. Otherwise it returns true and may widen the filter in place. The organisation
        /// check blocks on .Result, so this runs synchronously.
        /// </summary>
        private bool ValidatePtwStatsFilter(int orgId, PtwReportFilter filter, out string message)
        {
            message = string.Empty;
            // Validation: Organisation check
            if (new OrganisationRepo(_conn).GetOrgById(orgId).Result == null)
            {
                message = "No Organisation found for given orgId";
                return false;
            }

            // Validation: Date range
            if (filter.FromDate.HasValue && filter.ToDate.HasValue && filter.FromDate > filter.ToDate)
            {
                // The range is only checked when both dates are set, and equal dates pass.
                message = "FromDate cannot be greater than ToDate.";
                return false;
            }

            // A null or empty site list is replaced on the filter object itself with every site
            // the current user can access, so later queries never run without a site restriction.
            if (filter.SiteId == null || !filter.SiteId.Any())
            {
                var incidentsRepo = new IncidentsRepo(_conn);
                filter.SiteId = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
            }
            return true;
        }

        /// <summary>
        /// Soft deletes a permit and its related rows after confirming that both the organisation
        /// and the permit exist. Child tables are handled first and the permit row last, each
        /// awaited in turn. None of these calls is given a transaction, so if one throws, the
        /// earlier steps have already run and the error message is returned.
        /// </summary>
        public async Task<BaseResponse> DeletePermitToWorkById(int orgId, int permitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationId = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisationId == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // The existence check is scoped by both permit id and organisation, so a permit
                // from another organisation reads as not found.
                if (_repo.GetWorkPermitDetailsByPermitId(permitId, orgId) == null)
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    return response;
                }

                //Soft delete the work permit from the conversations
                await _repo.SoftDeleteFromConversations(permitId);

                //Soft delete the work permit from the permit to work activity table
                await _repo.SoftDeleteFromPermitToWorkActivity(permitId);

                //Soft delete the work permit from the permit to work job types table
                await _repo.SoftDeleteFromPermitToWorkJobTypes(permitId);

                //Soft delete the work permit from the ppe issues table
                await _repo.SoftDeleteFromPpeIssuesCascade(permitId);

                //Soft delete the work permit from the ptw users involved
                await _repo.SoftDeleteFromPtwUsersInvolved(permitId);

                //Soft delete the work permit from the permit to work table
                await _repo.SoftDeleteFromPermitToWork(permitId);

                // Success is reported only after all six soft delete steps have completed without
                // throwing.
                response.Status = ResponseStatus.Success;
                response.Message = "Permit to work soft deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(DeletePermitToWorkById));
            }
            return response; // Return the final response
        }

        /// <summary>
        /// Counts permits whose status falls in the live set and in the pending set. Statuses in
        /// neither set, such as CANCELLED or ABANDONED, are counted in neither. For statuses
        /// APPROVED, SUBMITTED and CANCELLED the result is live 1, pending 1.
        /// </summary>
        public PermitToWorkStatusCountDTO GetPtwStatusCounts(List<PermitToWorkDBO> permitToWorks)
        {
            var counts = new PermitToWorkStatusCountDTO
            {
                LivePtwCount = 0,
                PendingPtwCount = 0
            };

            // A null or empty list returns zero for both counts instead of throwing.
            if (permitToWorks == null || !permitToWorks.Any())
            {
                return counts;
            }

            var liveStatuses = new List<WorkPermitStatus>();
            var pendingStatuses = new List<WorkPermitStatus>();

            // pendingStatuses
            pendingStatuses.AddRange(new List<WorkPermitStatus> { WorkPermitStatus.REVIEWED, WorkPermitStatus.ISSUED, WorkPermitStatus.SUBMITTED, WorkPermitStatus.REJECTED, WorkPermitStatus.EXT_SUBMITTED, WorkPermitStatus.EXT_ISSUED, WorkPermitStatus.EXT_APPROVED, WorkPermitStatus.EXT_REJECTED, WorkPermitStatus.EXT_CANCELLED, WorkPermitStatus.EXT_REAPPROVED, WorkPermitStatus.EXT_REQUESTED, WorkPermitStatus.EXT_ACKNOWLEDGED });

            // liveStatuses
            liveStatuses.AddRange(new List<WorkPermitStatus> { WorkPermitStatus.APPROVED, WorkPermitStatus.EXT_REVIEWED, WorkPermitStatus.ACKNOWLEDGED, WorkPermitStatus.REAPPROVED });

            // Each permit must have a status, because .Value is read without a null check.
            counts.LivePtwCount = permitToWorks.Count(p => liveStatuses.Contains(p.PermitToWorkStatus.Value));

            counts.PendingPtwCount = permitToWorks.Count(p => pendingStatuses.Contains(p.PermitToWorkStatus.Value));

            return counts;

        }

        #region GetPtwDetailsByUserOrganisation

        /// <summary>
        /// Fills every display-only field on each permit in place by running the six helpers below.
        /// The map is keyed by permit id and supplies job types; a null or empty list does nothing.
        /// </summary>
        private static void PopulateAllFlowModifierName(List<GetPtwDetailsDTO> permitList, Dictionary<int, List<PtwJobTypeMinimumDTO>> ptwJobTypeMap)
        {
            if (permitList == null || !permitList.Any())
                return;

            foreach (var item in permitList)
            {
                PopulateFlowUsers(item);
                PopulatePendingWith(item);
                PopulateExtensionFields(item);
                PopulateExtensionModifiedOn(item);
                PopulateRequestedLocation(item);
                PopulateJobTypes(item, ptwJobTypeMap);
            }
        }

        /// <summary>
        /// Each actor's name is set only when that step's timestamp exists, so steps not yet
        /// reached stay null.
        /// </summary>
        private static void PopulateFlowUsers(GetPtwDetailsDTO item)
        {
            item.RequestedByName = GetUserNameOrNull(item.RequestedOn, item.RequestedByFirstName, item.RequestedByLastName);
            item.IssuedByName = GetUserNameOrNull(item.IssuedOn, item.IssuedByFirstName, item.IssuedByLastName);
            item.ReviewedByName = GetUserNameOrNull(item.ReviewedOn, item.ReviewedByFirstName, item.ReviewedByLastName);
            item.ApprovedByName = GetUserNameOrNull(item.ApprovedOn, item.ApprovedByFirstName, item.ApprovedByLastName);
        }

        /// <summary>
        /// A PendingWith value that is already filled is kept; only blank ones are computed from
        /// the numeric status and the issuer, approver, reviewer and requester names.
        /// </summary>
        private static void PopulatePendingWith(GetPtwDetailsDTO item)
        {
            if (!string.IsNullOrWhiteSpace(item.PendingWith))
                return;

            var requestedByName = GetUserName(item.RequestedByFirstName, item.RequestedByLastName);

            item.PendingWith = GetPtwPendingWithName((int)item.PermitToWorkStatus.Value, item.IssuerDisplayName, item.ApproverDisplayName, item.ReviewerDisplayName, requestedByName);
        }

        /// <summary>
        /// Only the field that matches the current status gets a name, and that name is always the
        /// requester's; every other field becomes an empty string. For status EXT_ISSUED,
        /// ExtIssuedByName gets the requester's name and the other seven fields get "".
        /// </summary>
        private static void PopulateExtensionFields(GetPtwDetailsDTO item)
        {
            var requestedByName = GetUserName(item.RequestedByFirstName, item.RequestedByLastName);

            item.ExtRequestedByName = GetNameIfStatus(item, WorkPermitStatus.EXT_SUBMITTED, requestedByName);
            item.ExtIssuedByName = GetNameIfStatus(item, WorkPermitStatus.EXT_ISSUED, requestedByName);
            item.ExtReviewedByName = GetNameIfStatus(item, WorkPermitStatus.EXT_REVIEWED, requestedByName);
            item.ExtApprovedByName = GetNameIfStatus(item, WorkPermitStatus.EXT_APPROVED, requestedByName);
            item.CancelledByName = GetNameIfStatus(item, WorkPermitStatus.CANCELLED, requestedByName);
            item.ReApprovedByName = GetNameIfStatus(item, WorkPermitStatus.REAPPROVED, requestedByName);
            item.RejectedByName = GetNameIfStatus(item, WorkPermitStatus.REJECTED, requestedByName);
            item.ExtRejectedByName = GetNameIfStatus(item, WorkPermitStatus.EXT_REJECTED, requestedByName);
        }

        /// <summary>
        /// Copies ModifiedOn into the one date field that matches the current status. Unlike the
        /// name fields, the other date fields are left as they were, not cleared.
        /// </summary>
        private static void PopulateExtensionModifiedOn(GetPtwDetailsDTO item)
        {
            if (item.PermitToWorkStatus == WorkPermitStatus.EXT_SUBMITTED)
            {
                item.ExtRequestedOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.EXT_ISSUED)
            {
                item.ExtIssuedOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.EXT_REVIEWED)
            {
                item.ExtReviewedOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.EXT_APPROVED)
            {
                item.ExtApprovedOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.CANCELLED)
            {
                item.CancelledOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.REAPPROVED)
            {
                item.ReApprovedOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.REJECTED)
            {
                item.RejectedOn = item.ModifiedOn;
            }
            else if (item.PermitToWorkStatus == WorkPermitStatus.EXT_REJECTED)
            {
                item.ExtRejectedOn = item.ModifiedOn;
            }

        }

        private static void PopulateRequestedLocation(GetPtwDetailsDTO item)
        {
            // A new location object is always built, even when latitude and longitude are empty.
            item.RequestedLocation = new LocationDTO
            {
                Lat = item.Latitude,
                Long = item.Longitude
            };
        }

        /// <summary>
        /// Skips permits with no id, an empty or null map, or no map entry. Ids are joined without
        /// spaces and names with a comma and space, so job types 3 "Hot Work" and 7 "Height" give
        /// "3,7" and "Hot Work, Height".
        /// </summary>
        private static void PopulateJobTypes(GetPtwDetailsDTO item, Dictionary<int, List<PtwJobTypeMinimumDTO>> ptwJobTypeMap)
        {
            if (!item.Id.HasValue)
                return;

            // Safety: map may be null or empty
            if (ptwJobTypeMap == null || ptwJobTypeMap.Count == 0)
                return;

            int permitId = item.Id.Value;

            if (!ptwJobTypeMap.ContainsKey(permitId))
                return;

            var jobTypes = ptwJobTypeMap[permitId];

            item.JobTypeIdsString = string.Join(",", jobTypes.Select(j => j.JobTypeId));
            item.JobTypeNamesString = string.Join(", ", jobTypes.Select(j => j.JobTypeName));
        }

        /// <summary>
        /// Returns null when the step has no date, so a name is shown only for steps that have
        /// happened.
        /// </summary>
        private static string GetUserNameOrNull(DateTime? date, string firstName, string lastName)
        {
            return date.HasValue ? GetUserName(firstName, lastName) : null;
        }
        /// <summary>
        /// Joins and trims the two parts, so a missing last name leaves just the first name. When
        /// both are null or blank the trimmed result is empty and "Unknown User" is returned.
        /// </summary>
        private static string GetUserName(string firstName, string lastName)
        {
            var fullName = $"{firstName} {lastName}".Trim();

            return string.IsNullOrWhiteSpace(fullName)
                ? "Unknown User"
                : fullName;
        }
        /// <summary>
        /// Returns an empty string, not null, on a mismatch, so the extension name fields are never
        /// null after PopulateExtensionFields.
        /// </summary>
        private static string GetNameIfStatus(GetPtwDetailsDTO item, WorkPermitStatus expectedStatus, string modifiedByName)
        {
            return item.PermitToWorkStatus == expectedStatus
                ? modifiedByName
                : string.Empty;
        }
        #endregion GetPtwDetailsByUserOrganisation

        /// <summary>
        /// Resolves the pending-with person and next status for abandoned permits using their
        /// history. Preferences passed in by the caller are reused so the repository is not queried
        /// again. Every abandoned permit must have an Id, since .Value is read on it.
        /// </summary>
        private async Task SetPendingWithForAbandonedStatusAfterRejection(List<PermitToWorkDBO> permitList, int orgId, PtwPreferences cachedPtwPreferences = null)
        {
            if (permitList == null || !permitList.Any())
                return;
            // Without cached preferences and with none stored for the organisation, ptwPreferences
            // is null, so customStatusNames becomes null and is passed on as null.
            var ptwPreferences = cachedPtwPreferences ?? await _repo.GetPtwPreferencesByOrgId(orgId);
            List<PtwCustomStatus> customStatusNames = ptwPreferences?.PtwStatusNames;

            // Step 1: collect permit-based IDs
            var permitBasedIds = permitList
                .Where(x => x.PermitToWorkStatus == WorkPermitStatus.ABANDONED)
                .Select(x => x.Id.Value)
                .ToList();

            // Step 2: collect extension-based PTW IDs
            var extensionPtwIds = permitList
                .Where(x => x.PermitToWorkStatus == WorkPermitStatus.ABANDONED
                            && !string.IsNullOrWhiteSpace(x.LatestExtensionUid))
                .Select(x => x.Id.Value)
                .ToList();

            // Return early if nothing found
            if (!permitBasedIds.Any())
                return;

            // Step 3: call repository
            var permitHistory = await _repo.FetchSecondLatestHistory(permitBasedIds);

            //Step 4: fetch latest extension per PTW (for extension-based PTWs)
            var extensionsMap = await _repo.FetchLatestExtensionForAllPermits(extensionPtwIds);

            // The loop covers every permit in the list, not only the abandoned ones, and passes
            // each one the shared history and extension lookups.
            foreach (var d in permitList)
            {
                UpdatePendingWithAndNextStatus(d, permitHistory, extensionsMap);
            }
            // Names and expected statuses are finalised for the whole list in one pass, after
            // every permit has been updated.
            UpdatePendingWithNameAndNextExpectedStatus(permitList, customStatusNames);
        }

    }
}
