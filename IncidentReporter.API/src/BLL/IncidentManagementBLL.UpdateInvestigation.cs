/*
 * Updates one investigation from a JSON "Request" form field. It first checks the organisation,
 * the request, the investigation, its category, and the submitted checks against the category's
 * configured structure. Inside one database transaction it then saves the sign-off fields, status,
 * incident status, comment, checks and reportable-injury flag. After the commit it publishes
 * associated tasks, deletes requested attachments and writes an audit record. The shared _conn is
 * opened at the start, used by every repository, and closed in the finally block. The response
 * carries the investigation id and the id of any comment that was added.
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
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentManagementBLL : BaseBLL
    {
        #region Investigation

        /// <summary>
        /// Update Investigation all of investigation
        /// </summary>
        public async Task<BaseResponse> UpdateInvestigation(int investigationId, int orgId)
        {
            // The response starts as Fail and is replaced by the validation result further down,
            // so every later branch sets Status and Message on that returned object.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction trans = null;
            try
            {
                _conn.Open();
                trans = _conn.BeginTransaction();
                int userId = _currentUserDetails.CurentUserId;
                var robServerId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The body is read from the current HTTP request's form, so this only works inside
                // a request. A blank field leaves a default model whose properties are all unset.
                var request = HttpContext.Current.Request.Form.Get("Request");
                var model = new UpdateInvestigationRequestDTO();
                if (!string.IsNullOrWhiteSpace(request))
                {
                    model = JsonConvert.DeserializeObject<UpdateInvestigationRequestDTO>(request);
                }
                // Validate the organisation's existence
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // Any earlier Message or Status is discarded here, because the validation result
                // becomes the response object used from now on.
                response = ValidateInvestigationUpdateRequest(model);
                if (response.Status == ResponseStatus.Error)
                {
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                var investigation = await _repo.GetInvestigationDetailsByIdAsync(investigationId, orgId);
                if (investigation == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Investigation not found for given id";
                    return response;
                }
                // The stored status is captured before anything changes, because the audit record
                // at the end needs the status name from before the update.
                int? investigationOldStatus = investigation.StatusId;
                var existingCategory = await _repo.GetInvestigationCategoryTypeById(model.CategoryId.Value, orgId);
                if (existingCategory == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Investigation category not found for given id";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // Both the category configuration and the submitted checks must have a top-level
                // "Sections" token. For example, null Checks become "{}", no Sections token is
                // found, and the request fails with 400.
                string config = existingCategory.Configuration ?? "{}";
                string incoming = model.Checks != null ? JsonConvert.SerializeObject(model.Checks) : "{}";
                var baseToken = JObject.Parse(config ?? "{}").SelectToken("Sections");
                var incomingToken = JObject.Parse(incoming).SelectToken("Sections");
                if (baseToken == null || incomingToken == null)
                {
                    response.Message = "Missing Sections in config or input.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                // The submitted checks are checked for well-formed structure first, then compared
                // against the category configuration. Either failure is returned with the helper's
                // own status and message.
                var result = JsonSanitizationHelper.ValidateJsonStructure(incoming);
                if (result.Status != ResponseStatus.Success)
                {
                    response.Message = result.Message;
                    response.Status = result.Status;
                    return response;
                }
                var schemaValidation = JsonSanitizationHelper.CompareJsonSchema(config, incoming);
                if (schemaValidation.Status != ResponseStatus.Success)
                {
                    response.Message = schemaValidation.Message;
                    response.Status = schemaValidation.Status;
                    return response;
                }
                // This is true whenever the requested status differs from the stored one, not only
                // for the final report. For example, stored 2 and requested 3 gives true. The
                // "Final Report Released" checks below narrow it further.
                bool isFinalReportReleased = model.StatusId != investigation.StatusId;
                await UpdateIsApproverFlagForInvestigationApproversAsync(investigationId, isFinalReportReleased, model.StatusId.Value, orgId);
                var userName = new UsersRepo(_conn).GetUserNameById(userId);
                investigation.CategoryOfIncident = model.CategoryOfIncident;
                // The validator and release sign-offs are set only once. A later request cannot
                // overwrite an existing value, and each timestamp is stamped in UTC when it is
                // first set.
                if (model.InvestigationValidatedBy != null && investigation.InvestigationValidatedBy == null)
                {
                    investigation.InvestigationValidatedBy = model.InvestigationValidatedBy;
                    investigation.InvestigationValidatedOn = DateTime.UtcNow;
                }
                if (model.InvestigationReportReleasedBy != null && investigation.InvestigationReportReleasedBy == null)
                {
                    investigation.InvestigationReportReleasedBy = model.InvestigationReportReleasedBy;
                    investigation.InvestigationReportReleasedOn = DateTime.UtcNow;
                }
                // This first save stores the category and sign-offs even when the request has no
                // status. The status block below saves the same entity again with the new status
                // and modified stamps.
                await _repo.UpdateInvestigationAsync(investigation, trans);
                if (model.StatusId != null)
                {
                    // Validate the requested status
                    var status = await _repo.GetInvestigationStatusByIdAsync(model.StatusId.Value);
                    if (status == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "No Status found for given Id";
                        return response;
                    }
                    investigation.StatusId = model.StatusId.Value;
                    investigation.ModifiedBy = userId;
                    investigation.ModifiedOn = DateTime.UtcNow;
                    investigation.OrganisationId = orgId;
                    bool flag = await _repo.UpdateInvestigationAsync(investigation, trans);
                    if (!flag)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Failed to update investigation.";
                        return response;
                    }
                    // Only a real transition into the status whose past-tense name is "Final
                    // Report Released" closes the parent incident. If the organisation has no
                    // ClosedAndAssigned incident status, the incident is left unchanged.
                    if (isFinalReportReleased && status.PastTenseName == "Final Report Released")
                    {
                        var incidentStatus = await _repo.GetIncidentStatusByStatusName(IncidentManagementStatusEnum.ClosedAndAssigned.ToString(), orgId);
                        if (incidentStatus != null)
                        {
                            await _repo.UpdateIncidentStatusAsync(investigation.IncidentId, incidentStatus.Id, userId, trans);

                            // The linked module status is updated only when the incident has an
                            // associated health record. The module id is looked up by the module
                            // name "Incident Management".
                            var associatedHealthId = await _repo.FetchAssociatedHealthWithFIRAsync(investigation.IncidentId, orgId);
                            if (associatedHealthId != null)
                            {
                                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Incident Management");
                                await UpdateModuleStatus(orgId, moduleId, incidentStatus.Id, (int)associatedHealthId);
                            }
                        }
                        incidentStatus = null;
                    }
                    bool isSendNotificationNeeded = isFinalReportReleased;
                    if (isSendNotificationNeeded)
                    {
                        // Notifications go out on any status change, not only the final release,
                        // and they include the request comment when there is one.
                        await SendInvestigationStatusUpdateNotificationsAsync(investigationId, model.StatusId.Value, investigation.IncidentId, orgId, model?.Comment).ConfigureAwait(false);
                    }

                    string statusName = status.Name;
                    // On the Released status, only Level1 approvers are passed on. This runs
                    // before the checks are serialised and saved below.
                    if (statusName == IncidentManagementInvestigationStatusEnum.Released.ToString())
                    {
                        List<InvestigationApproverDTO> approvers = await _repo.GetInvestigationApproversByInvestigationIdAsync(investigationId);
                        approvers = approvers.Where(a => a.LevelOfApprover == nameof(IncidentApproverLevel.Level1)).ToList();
                        // add the level 1 approvers' names to the checks
                        await AddReportedByNamesToChecks(model.Checks, approvers, DateTime.UtcNow, orgId);
                    }
                    status = null;
                }
                // This stays null when the request has no comment, and it is returned to the
                // caller either way.
                int? investigationCommentId = null;

                if (!string.IsNullOrWhiteSpace(model.Comment))
                {
                    var addComment = new InvestigationHistoryDBO
                    {
                        EntityId = investigationId,
                        EntityType = InvestigationCommentEntityType.Investigation,
                        Comment = model.Comment,
                        CommentedBy = userId,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        Status = RecordStatus.Active
                    };
                    // The comment row is written in the same transaction, so it is rolled back
                    // together with the status change if a later step throws.
                    int newCommentId = await _repo.AddInvestigationCommentAsync(addComment, trans);

                    investigationCommentId = newCommentId;
                }

                var existingInvestigation = await _repo.GetInvestigationChecksByInvestigationIdAsync(investigationId);
                if (!string.IsNullOrWhiteSpace(existingInvestigation))
                {
                    var existingInvestigationSections = JObject.Parse(existingInvestigation)["Sections"];
                    if (existingInvestigationSections != null)
                    {
                        var investigationJsonData1 = existingInvestigationSections.Children().ToList();
                    }
                }

                // Null Checks leave the stored checks untouched. Otherwise the whole checks
                // document is replaced by the serialised model.Checks, with no merge with the
                // existing document.
                if (model.Checks != null)
                {
                    var investigationData = JObject.Parse(model.Checks.ToString())["Sections"];
                    if (investigationData != null)
                    {
                        var investigationJsonData = investigationData.Children().ToList();
                    }
                    var ic = new InvestigationCheckDBO
                    {
                        InvestigationId = investigationId,
                        ChecksString = JsonConvert.SerializeObject(model.Checks),
                        ModifiedBy = userId,
                        ModifiedOn = DateTime.UtcNow
                    };

                    await _repo.UpdateInvestigationChecksAsync(ic, trans);

                }

                // The "in progress" names refer to the Draft status, which is looked up by name.
                // If the organisation has no Draft status, reading Id throws, and the exception is
                // caught and the transaction rolled back.
                var inProgressStatus = await _repo.GetInvestigationStatusByNameAsync("Draft", orgId).ConfigureAwait(false);
                var inProgressStatusId = inProgressStatus.Id;
                var isReportableInjuryFlagEnabled = await GetReportableInjuryFlagAsync(orgId).ConfigureAwait(false);
                var category = await _repo.GetCategoryByIncidentId(orgId, investigation.IncidentId).ConfigureAwait(false);
                // The reportable flag is recalculated from the checks only for Injury incidents
                // with the organisation flag on. A null StatusId also counts as "not Draft" here,
                // so requests without a status still trigger the recalculation.
                if (model.StatusId != inProgressStatusId && category.CategoryName == "Injury" && isReportableInjuryFlagEnabled)
                {
                    bool isReportableIncident = IsReportableIncident(model.Checks);
                    await _repo.UpdateIsReportableIncidentAsync(orgId, investigation.IncidentId, isReportableIncident, userId, trans).ConfigureAwait(false);
                }
                // Everything after this commit runs outside the transaction: task publishing,
                // attachment deletion and the audit record are not undone if a later step fails.
                trans.Commit();

                Stopwatch publishInvestigationAssociatedTasksStopWatch = null;
                if (model.StatusId != null)
                {
                    publishInvestigationAssociatedTasksStopWatch = Stopwatch.StartNew();
                    // The status is re-read after the commit and tested the same way as in the
                    // incident-closing branch. Tasks are therefore published only on a transition
                    // into the final-report status, and only that path is timed and logged.
                    var latestInvestigationStatus = await _repo.GetInvestigationStatusByIdAsync(model.StatusId.Value);
                    if (isFinalReportReleased && latestInvestigationStatus.PastTenseName == "Final Report Released")
                    {
                        _logger.Info($"[UpdateInvestigation] Publishing investigation associated tasks for InvestigationId: {investigation.Id}, OrgId: {orgId}");
                        await PublishInvestigationAssociatedTasks(investigation.Id, orgId);
                        publishInvestigationAssociatedTasksStopWatch.Stop();
                        _logger.Info($"[UpdateInvestigation] Published investigation associated tasks: {publishInvestigationAssociatedTasksStopWatch.ElapsedMilliseconds}ms");
                    }
                    publishInvestigationAssociatedTasksStopWatch = null;
                }

                var orgSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);

                // Delete the attachments requested for removal
                if (model.DeleteAttachmentsIds != null && model.DeleteAttachmentsIds.Count > 0)
                {
                    // An attachment is removed only if it belongs to this investigation, has the
                    // Investigation entity type and has a non-empty path. Any other id in the
                    // request is ignored.
                    List<InvestigationAttachmentDBO> attachments = await _repo.GetAttachmentsByIdsAsync(model.DeleteAttachmentsIds);
                    List<int> deletedIds = new List<int>();
                    foreach (InvestigationAttachmentDBO attachment in attachments)
                    {
                        if (attachment != null && attachment.EntityType == EntityType.Investigation && attachment.EntityId == investigationId && !string.IsNullOrWhiteSpace(attachment.Path))
                        {
                            // The stored path is resolved relative to the application root. The
                            // record id is still collected when no file exists on disk, so rows
                            // for missing files are deleted as well.
                            string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", attachment.Path));
                            if (File.Exists(filePath))
                            {
                                AttachmentsHelper.DeleteAttachment(filePath);
                            }
                            deletedIds.Add((int)attachment.Id);
                        }
                    }

                    if (deletedIds.Count > 0)
                    {
                        await _repo.DeleteAttachmentsBatchAsync(deletedIds);
                    }
                }

                // Log audit record for investigation update
                AuditLogInvestigationUpdateDTO oldValues = new AuditLogInvestigationUpdateDTO();
                // The audit values hold only status names. When the request has no status, the new
                // value stays null, and an unknown old status id also gives null.
                if (investigationOldStatus != null)
                {
                    var investigationOldStatusUpdated = await _repo.GetInvestigationStatusByIdAsync(investigationOldStatus.Value);
                    oldValues.InvestigationStatus = investigationOldStatusUpdated?.Name;
                }

                if (model.Checks != null)
                {
                    var investigationData = JObject.Parse(model.Checks.ToString())["Sections"];
                    if (investigationData != null)
                    {
                        var investigationJsonData = investigationData.Children().ToList();
                    }
                }

                AuditLogInvestigationUpdateDTO newValues = new AuditLogInvestigationUpdateDTO();
                if (model.StatusId != null)
                {
                    var newStatus = await _repo.GetInvestigationStatusByIdAsync(model.StatusId.Value);
                    newValues.InvestigationStatus = newStatus?.Name;
                }

                await LogInvestigationAuditAsync(investigationId, AuditLogEntityType.Investigation, AuditLogChangeType.Update, oldValues, newValues);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    investigationId = investigationId,
                    investigationCommentId = investigationCommentId
                };
            }
            catch (Exception ex)
            {
                // trans is null when the failure happens before BeginTransaction, so the rollback
                // is skipped in that case. The exception message is returned to the caller as the
                // response message.
                trans?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "UpdateInvestigationAsync");
            }
            finally
            {
                // The connection is closed on every path, including the early validation returns
                // that occur after the transaction has started.
                if (_conn.State == ConnectionState.Open)
                    _conn.Close();
            }
            return response;
        }

        #endregion


    }
}
