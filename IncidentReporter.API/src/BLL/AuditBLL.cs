/*
 * Creates an audit for an organisation. It first checks that the organisation exists, validates
 * the request, and checks the submitted checks JSON against the audit type's configured sections.
 * It then writes the audit row and its tasks, inspections, checks, auditors, leads, auditees and
 * reminders inside one MySQL transaction on the shared connection. After the commit it looks up
 * display names to build an AuditResponseDTO, writes an audit-log entry and sends a notification
 * chosen by status name. The response starts as Fail and is overwritten by validation results,
 * error statuses or Success, and any exception becomes a generic Error.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class AuditBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data holds the new AuditResponseDTO on success; every
        /// failure path returns Message and Status instead, with HttpStatusCode set only for the
        /// not-found and bad-request cases.
        /// </summary>
        public async Task<BaseResponse> CreateAuditAsync(AuditRequestDTO request)
        {
            // Starting as Fail means any early return before this object is replaced reports Fail
            // unless a status is set explicitly.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the transaction begins and is reset to null after commit, so the
            // catch block rolls back only while a transaction is actually open.
            MySqlTransaction transaction = null;

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(request.OrganisationId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // The validation result replaces the whole response object, so its Message carries
                // through; only an Error status stops here, and any other status continues.
                response = ValidateAuditCreateRequest(request.OrganisationId, request);
                if (response.Status == ResponseStatus.Error)
                {
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                var auditType = await _repo.GetAuditTypeById(request.OrganisationId,request.AuditTypeId);
                // An unknown audit type falls back to "{}", which has no "Sections" token, so
                // configSections becomes null and the request is rejected at the next check.
                var configJson = auditType?.ConfigurationJson ?? "{}";
                // The submitted checks are serialized so they can be parsed and compared in the
                // same JSON form as the stored configuration.
                var temporaryConfigJson = JsonConvert.SerializeObject(request.Checks);

                var configSections = JObject.Parse(configJson).SelectToken("Sections");
                var tempSections = JObject.Parse(temporaryConfigJson).SelectToken("Sections");

                if (configSections == null || tempSections == null)
                {
                    response.Message = "Config JSON is empty or invalid.";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                var structureValidation = JsonSanitizationHelper.ValidateJsonStructure(temporaryConfigJson, false);
                if (structureValidation.Status != ResponseStatus.Success)
                {
                    response.Message = structureValidation.Message;
                    response.Status = structureValidation.Status;
                    return response;
                }

                // The stored configuration acts as the reference, and the submitted checks must
                // match its schema before anything is written.
                var schemaValidation = JsonSanitizationHelper.CompareJsonSchema(configJson, temporaryConfigJson);
                if (schemaValidation.Status != ResponseStatus.Success)
                {
                    response.Message = schemaValidation.Message;
                    response.Status = schemaValidation.Status;
                    return response;
                }

                var shortCodes = _repo.GetAuditShortCodesByOrgId(request.OrganisationId, request.SiteId, request.AuditTypeId);
                var orgPreference = await new OrganisationRepo(_conn).GetOrganisationPreferences(request.OrganisationId);
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreference.PageFlags);

                // The UID is generated from the short codes before the connection is opened for
                // the transaction.
                var uid = await GenerateAuditUidAsync(request.OrganisationId, shortCodes);
                // The connection is opened explicitly here because BeginTransaction needs an open
                // connection; every insert below takes this transaction so they all commit
                // together.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var audit = new AuditDBO
                {
                    Uid = uid,
                    Name = request.Name,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    AuditTypeId = request.AuditTypeId,
                    StatusId = request.AuditStatusId,
                    Description = request.Description,
                    Scope = request.Scope,
                    ExternalAuditLeadNames = JsonConvert.SerializeObject(request.ExternalAuditLeadNames),
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    Status = (byte)RecordStatus.Active,
                    DueDate = request.DueDate,
	                AuditRating = request.AuditRating,
                };

                // The generated audit id becomes the foreign key for all child rows inserted
                // below.
                audit.Id = await _repo.InsertAuditAsync(audit, transaction).ConfigureAwait(false);

                if (request.TaskIds != null && request.TaskIds.Any())
                {
                    // Task ids that are unknown or belong to another organisation are listed in
                    // the message; for example, with TaskIds [4, 9] where 9 is foreign, the
                    // message ends "Invalid IDs: 9.".
                    var invalidIds = _repo.GetInvalidTaskIds(request.TaskIds, request.OrganisationId);
                    if (invalidIds.Any())
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = $"One or more provided Task IDs are invalid or do not belong to the organisation. Invalid IDs: {string.Join(", ", invalidIds)}.";
                        return response;
                    }

                    await InsertAuditTasksAsync(audit.Id, request.TaskIds, transaction);
                }

                if (request.InspectionIds != null && request.InspectionIds.Any())
                {
                    var validInspectionIds = await _repo.GetValidInspectionIds(request.InspectionIds, request.OrganisationId);
                    // Except gives the distinct requested ids missing from the valid set; for
                    // example, requested [3, 3, 7] with valid [3] yields [7].
                    var invalidInspectionIds = request.InspectionIds.Except(validInspectionIds).ToList();

                    if (invalidInspectionIds.Any())
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = $"One or more provided Inspection IDs are invalid or do not belong to the organisation. Invalid IDs: {string.Join(", ", invalidInspectionIds)}.";
                        return response;
                    }

                    await InsertAuditInspectionsAsync(audit.Id, request.InspectionIds, transaction);
                }

                await InsertAuditChecksAsync(audit.Id, request.Checks, transaction);
                await InsertAuditAuditorsAsync(audit.Id, request.AuditorUserIds, request.ExternalAuditorNames, transaction);

                // AuditLeads and Auditees are not null-checked, so a null list makes Any throw and
                // the request ends in the catch block with a generic error.
                if (request.AuditLeads.Any())
                    await _repo.InsertAuditLeadsAsync(audit.Id, request.AuditLeads, _currentUserDetails.CurentUserId, transaction);

                if (request.Auditees.Any())
                    await _repo.InsertAuditeesAsync(audit.Id, request.Auditees, _currentUserDetails.CurentUserId, transaction);

                // Handle audit reminders if present
                if (request.RemindersConfig != null && request.RemindersConfig.Count > 0)
                {
                    _logger.Info("[AUDIT] Processing audit reminders");
                    await CreateAuditRemindersAsync(request, audit, transaction);
                }
                else
                {
                    _logger.Info("[AUDIT] No audit reminders to process");
                }

                transaction.Commit();
                // Clearing the reference after commit stops the catch block from calling Rollback
                // on a committed transaction if a later lookup, log write or notification throws.
                transaction = null;

                // These name lookups run after the commit, outside any transaction, on the same
                // still-open connection.
                var siteName = _repo.GetSiteName(request.OrganisationId, request.SiteId);
                var organisationName = organisation.OrganisationName;
                var auditStatusName = _repo.GetAuditStatusName(request.OrganisationId, request.AuditStatusId);
                var auditTypeName = _repo.GetAuditTypeName(request.OrganisationId, request.AuditTypeId);

                var auditorNames = new List<string>();
                if (request.AuditorUserIds != null && request.AuditorUserIds.Any())
                {
                    var userRepo = new UsersRepo(_conn);
                    // Each auditor id is resolved one at a time, and empty names are skipped, so
                    // AuditorUserNames can be shorter than AuditorUserIds and not aligned with it
                    // by index.
                    foreach (var userId in request.AuditorUserIds)
                    {
                        var userName = userRepo.GetUserNameById(userId);
                        if (!string.IsNullOrEmpty(userName))
                        {
                            auditorNames.Add(userName);
                        }
                    }
                }

                var createdByName = new UsersRepo(_conn).GetUserNameById(audit.CreatedBy);


                // Success is set before the log entry and notifications run; if either throws, the
                // catch block overwrites it with Error even though the audit is already committed.
                response.Status = ResponseStatus.Success;
                var auditResponse = new AuditResponseDTO
                {
                    Id = audit.Id,
                    Uid = audit.Uid,
                    Name = audit.Name,
                    ExternalAuditorName = request.ExternalAuditorNames != null ? string.Join(", ", request.ExternalAuditorNames) : null,
                    OrganisationId = audit.OrganisationId,
                    OrganisationName = organisationName,
                    SiteId = audit.SiteId,
                    SiteName = siteName,
                    AuditTypeId = audit.AuditTypeId,
                    AuditTypeName = auditTypeName,
                    StatusId = audit.StatusId,
                    AuditStatusName = auditStatusName,
                    Description = audit.Description,
                    Scope = audit.Scope,
                    StartDate = audit.StartDate,
                    EndDate = audit.EndDate,
                    CreatedBy = audit.CreatedBy,
                    CreatedByName = createdByName,
                    CreatedOn = audit.CreatedOn,
                    TaskIds = request.TaskIds,
                    InspectionIds = request.InspectionIds,
                    AuditLeads = request.AuditLeads,
                    Auditees = request.Auditees,
                    ExternalAuditLeadNames = request.ExternalAuditLeadNames,
                    AuditorUserIds = request.AuditorUserIds,
                    AuditorUserNames = auditorNames,
                    ConfigChecks = JsonConvert.SerializeObject(request.Checks),
                    ConfigChecksJson = request.Checks,
                    AuditRating = request.AuditRating
                };

                response.Data = auditResponse;
                response.Message = "Audit created successfully.";

                // Auditor names for the log are read back from the stored rows rather than taken
                // from the request.
                var auditorOrAssigneeNames = await _repo.GetInternalAuditorNamesByAuditIdAsync(audit.Id, null);
                string auditorName = auditorOrAssigneeNames;

                var externalAuditorNames = await _repo.GetExternalAuditorNamesByAuditIdAsync(audit.Id, null);
                string externalAuditors = externalAuditorNames;

                var auditLogData = new AuditLogAuditDTO
                {
                    Site = auditResponse.SiteName,
                    AuditType = auditResponse.AuditTypeName,
                    AuditName = auditResponse.Name,
                    Auditor = auditorName,
                    ExternalAuditors = externalAuditors,
                    Status = auditResponse.AuditStatusName,
                    StartDate = DateConversionHelper.ConvertDateToString(auditResponse.StartDate),
                    EndDate = DateConversionHelper.ConvertDateToString(auditResponse.EndDate),
                    AuditDescription = auditResponse.Description,
                    AuditScope = auditResponse.Scope
                };

                // The log entry uses the formatted response values, so dates appear as strings
                // produced by DateConversionHelper.
                await LogAuditAsync(auditResponse.Id, AuditLogEntityType.Audit, AuditLogChangeType.Created, auditData: auditLogData);


                var status = _repo.GetAuditStatusName(request.OrganisationId, request.AuditStatusId);
                if (!string.IsNullOrEmpty(status))
                {
                    if (status == AuditStatusEnum.ToDo.ToString())
                    {
                        SendAuditCreationNotification(audit.OrganisationId, audit.Id, request.AuditorUserIds);
                    }
                    else if (!string.IsNullOrEmpty(status))
                    {
                        if (status == AuditStatusEnum.Submitted.ToString())
                        {
                            SendAuditCreationNotificationSubmit(audit.OrganisationId, audit.Id, request.AuditorUserIds);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Rollback runs only when the failure happens between BeginTransaction and Commit;
                // errors before or after that window have nothing to undo.
                transaction?.Rollback();
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                // The exception details go only to the log, and the caller receives just the
                // generic message.
                LogError(ex, null, "CreateAuditAsync");
            }
            finally
            {
                // Runs on every path, including the early returns inside the open transaction, so
                // the shared connection is always closed when the method leaves.
                _conn.Close();
            }

            return response;
        }
    }
}
