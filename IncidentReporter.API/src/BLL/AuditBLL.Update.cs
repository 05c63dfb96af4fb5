/*
 * Updates an existing audit in an organisation. It checks that the organisation and the audit
 * exist, validates the submitted checks JSON against the audit type's configuration, and checks
 * the date range. It then rewrites the audit and its leads, auditees, inspections, checks,
 * auditors, due date, tasks and reminders. Writes that take the transaction share one MySQL
 * transaction on the class's connection, and that transaction is committed before any notification
 * or logging. Names for type, site, status and auditors are read before and after the writes, so
 * the audit log can record old and new values.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.API.Models;
using AutoMapper;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.BLL
{
    public partial class AuditBLL : BaseBLL
    {
        public async Task<BaseResponse> UpdateAuditAsync(int orgId, int auditId, UpdateAuditRequestDto auditRequest)
        {
            // Early returns that reuse this object keep the Fail status, which is only replaced on
            // the success path or in the catch. Only the not-found paths set an HTTP status code
            // here.
            var result = new BaseResponse(ResponseStatus.Fail);
            // This stays null until the transaction begins and is reset after commit, so the catch
            // rolls back only a transaction that is still open.
            MySqlTransaction txn = null;

            try
            {
                _conn.Open();
                var repository = new OrganisationRepo(_conn);
                var org = await repository.GetOrgById(orgId);
                if (org == null)
                {
                    result.Message = "No Organisation found for given orgId";
                    result.HttpStatusCode = 404;
                    return result;
                }

                var auditDb = await _repo.GetAuditDetailsById(orgId,auditId);
                if (auditDb == null)
                {
                    result.Message = "No audit found for given audit Id";
                    result.HttpStatusCode = 404;
                    return result;
                }
                // The stored audit's Id overwrites whatever Id the client sent, so the repository
                // update below targets the row found for this orgId and auditId.
                auditRequest.Id = auditDb.Id;

                var auditTypeDetail = await _repo.GetAuditTypeById(orgId, auditRequest.AuditTypeId);
                // An unknown audit type falls back to "{}". SelectToken("Sections") on that yields
                // null, so the request fails at the check below with the invalid-config message.
                var rawConfigJson = auditTypeDetail?.ConfigurationJson ?? "{}";
                string configJson = rawConfigJson;
                // Checks are serialized and re-parsed so both sides can be handled as JSON tokens.
                // If Checks is null, the text is "null", which JObject.Parse rejects, and the
                // catch returns an Error response.
                string checksJson = JsonConvert.SerializeObject(auditRequest.Checks);
                var configSections = JObject.Parse(configJson).SelectToken("Sections");
                var checks = JObject.Parse(checksJson).SelectToken("Sections");
                if (configSections == null || checks == null)
                {
                    result.Message = "Config JSON is empty or invalid.";
                    result.Status = ResponseStatus.Fail;
                    return result;
                }

                // The helper's response is returned as is, so its status and message reach the
                // caller unchanged.
                var isValidJson = JsonSanitizationHelper.ValidateJsonStructure(checksJson, false);

                if (isValidJson.Status != ResponseStatus.Success)
                {
                    return isValidJson;
                }

                // The submitted checks must match the structure of the audit type's configuration.
                // A mismatch returns the helper's own response.
                var compareJson = JsonSanitizationHelper.CompareJsonSchema(configJson, checksJson);
                if (compareJson.Status != ResponseStatus.Success)
                {
                    return compareJson;
                }

                // Equal start and end dates pass this check. Only a start strictly later than the
                // end is rejected.
                if (auditRequest.StartDate > auditRequest.EndDate)
                {
                    result.Message = "Start date cannot be after End date.";
                    return result;
                }

                // These reads use the stored type, site and status IDs before any write, so they
                // capture the values as they were for the log.
                string oldAuditTypeName = _repo.GetAuditTypeNameById(auditDb.AuditTypeId);
                string oldSite = _repo.GetSiteNameById(auditDb.SiteId);
                string oldStatus = _repo.GetAuditStatusNameById(auditDb.StatusId);
                string oldAuditor = await _repo.GetInternalAuditorNamesByAuditIdAsync(auditId);
                string oldExternalAuditors = await _repo.GetExternalAuditorNamesByAuditIdAsync(auditId);

                // No rows have been changed before this point, so every earlier return leaves the
                // audit exactly as it was.
                txn = _conn.BeginTransaction();
                auditRequest.ExternalAuditLeadNamesSerialized = JsonConvert.SerializeObject(auditRequest.ExternalAuditLeadNames);

                var updatedId = await _repo.UpdateAuditAsync(auditRequest, txn);
                // Leads are replaced wholesale: existing rows are deleted, then the request's list
                // is inserted. An empty list leaves the audit with no leads. A null list throws at
                // Any(), which rolls the transaction back.
                await _repo.DeleteAuditLeadsByAuditIdAsync(auditId, _currentUserDetails.CurentUserId, txn);
                if (auditRequest.AuditLeads.Any())
                    await _repo.InsertAuditLeadsAsync(auditId, auditRequest.AuditLeads, _currentUserDetails.CurentUserId, txn);

                await _repo.DeleteAuditeesByAuditIdAsync(auditId, _currentUserDetails.CurentUserId, txn);
                if (auditRequest.Auditees.Any())
                    await _repo.InsertAuditeesAsync(auditId, auditRequest.Auditees, _currentUserDetails.CurentUserId, txn);

                // These helpers receive the same transaction, so their writes commit or roll back
                // together with the audit row.
                await UpdateAuditInspectionsAsync(auditId, orgId, auditRequest.InspectionIds, txn);
                await UpdateAuditChecksAsync(auditId, auditRequest.Checks, txn);
                await UpdateAuditAuditors(auditRequest.Auditors, auditId, auditRequest.ExternalAuditorNames, txn);
                // A request without a due date leaves the stored due date unchanged rather than
                // clearing it.
                if (auditRequest.DueDate.HasValue && auditRequest.DueDate != null)
                {

                    await _repo.UpdateAuditDueDate(auditId, auditRequest.DueDate, _currentUserDetails.CurentUserId, txn)
                         .ConfigureAwait(false);

                }

                // This call takes no transaction argument; it runs on the transaction's connection
                // all the same, so a later failure rolls its writes back too.
                if (auditRequest.TaskIds != null && auditRequest.TaskIds.Any())
                    await _repo.UpdateAuditAssociatedTasks(auditId, auditRequest.TaskIds, _currentUserDetails.CurentUserId);

                // A null RemindersConfig leaves reminders untouched, while an empty one deletes
                // them all. The delete, too, is called without the transaction argument.
                if (auditRequest.RemindersConfig != null)
                {
                    if (auditRequest.RemindersConfig.Count > 0)
                    {
                        _logger.Info("[AUDIT] Updating audit reminders");
                        await UpdateAuditRemindersAsync(auditRequest, auditDb, txn);
                    }
                    else
                    {
                        _logger.Info("[AUDIT] No reminders provided. Deleting existing reminders for audit: {AuditId}", auditDb.Id);
                        await _repo.DeleteAuditRemindersByAuditId(auditDb.Id);
                    }
                }
                else
                {
                    _logger.Info("[AUDIT] No reminder config present in request. Skipping reminder update.");
                }

                // New type, site and status names come from the request's IDs. Auditor names are
                // re-read by auditId after the auditor update, before the commit.
                string newAuditType = _repo.GetAuditTypeNameById(auditRequest.AuditTypeId);
                string newSite = _repo.GetSiteNameById(auditRequest.SiteId);
                string newStatus = _repo.GetAuditStatusNameById(auditRequest.AuditStatusId);
                string newAuditor = await _repo.GetInternalAuditorNamesByAuditIdAsync(auditId);
                string newExternalAuditors = await _repo.GetExternalAuditorNamesByAuditIdAsync(auditId);

                // Clearing the reference right after commit keeps a later exception from calling
                // Rollback on a finished transaction.
                txn.Commit();
                txn = null;

                // Associated tasks are published only when the status moves into Submitted. An
                // audit that was already Submitted does not publish again.
                if (oldStatus != newStatus && newStatus == AuditStatusEnum.Submitted.ToString())
                    await PublishAuditAssociatedTask(auditId, orgId);

                var old = new AuditLogAuditDTO
                {
                    Site = oldSite,
                    AuditType = oldAuditTypeName,
                    AuditName = auditDb.Name,
                    Auditor = oldAuditor,
                    ExternalAuditors = oldExternalAuditors,
                    Status = oldStatus,
                    StartDate = DateConversionHelper.ConvertDateToString(auditDb.StartDate),
                    EndDate = DateConversionHelper.ConvertDateToString(auditDb.EndDate),
                    AuditDescription = auditDb.Description,
                    AuditScope = auditDb.Scope,
                    DueDate = auditDb.DueDate
                };

                var newValues = new AuditLogAuditDTO
                {
                    Site = newSite,
                    AuditType = newAuditType,
                    AuditName = auditRequest.Name,
                    Auditor = newAuditor,
                    ExternalAuditors = newExternalAuditors,
                    Status = newStatus,
                    StartDate = DateConversionHelper.ConvertDateToString(auditRequest.StartDate),
                    EndDate = DateConversionHelper.ConvertDateToString(auditRequest.EndDate),
                    AuditDescription = auditRequest.Description,
                    AuditScope = auditRequest.Scope,
                    DueDate = auditRequest.DueDate
                };

                // Notifications go out only when the status name actually changes. A change to
                // InProgress and a change to Submitted trigger different notifications, and any
                // other new status triggers none.
                if (!string.Equals(oldStatus, newStatus, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(newStatus) && newStatus == AuditStatusEnum.InProgress.ToString())
                    {
                        SendAuditCreationNotification(orgId, auditId, auditRequest.Auditors);
                    }                    
                    else if (!string.IsNullOrEmpty(newStatus) && newStatus == AuditStatusEnum.Submitted.ToString())
                    {
                        SendAuditCreationNotificationSubmit(orgId, auditId, auditRequest.Auditors);
                    }
                }

                // If the log write fails after the commit, the catch below does not roll back. The
                // saved changes remain, but the response reports an error.
                await LogAuditAsync(auditId, AuditLogEntityType.Audit, AuditLogChangeType.Updated, old, newValues, auditRequest.Comment);

                // The response echoes the request, now carrying the stored Id, together with its
                // comment.
                result.Data = new { auditRequest, comment = auditRequest.Comment }; 
                result.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Exceptions thrown before the transaction starts, or after the commit, find txn
                // null and roll nothing back.
                txn?.Rollback();
                result.Status = ResponseStatus.Error;
                result.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateAuditAsync");
            }

            return result;
        }

    }
}
