/*
 * Creates a risk assessment for an organisation from a multipart form request, which carries a
 * JSON "Request" field and any uploaded files. The method checks the organisation and the request,
 * builds short codes to generate the record's uid and document number, then opens the shared
 * connection `_conn` and starts a transaction. Inside that transaction it inserts the record, its
 * activity configuration, approvers and reminders, and it also checks and saves attachments there.
 * After the commit it reloads the saved record, writes audit log entries and sends creation and
 * submit notifications. One `response` object is returned on every path, and the `finally` block
 * always closes `_conn`.
 */
using AngleSharp.Common;
using AngleSharp.Dom;
using AutoMapper;
using DocumentService;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class RiskAssessmentBLL:BaseBLL
    {
        /// <summary>
        /// Creates hira
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        public async Task<BaseResponse> CreateRiskAssessmentAsync(int orgId)
        {
            // Starts as Fail so that any path which returns without setting a status does not
            // report success.
            var response = new BaseResponse(ResponseStatus.Fail);

            //Attachments
            var attachmentTypes = new List<AttachmentTypeDBO?>();
            var attachments = new List<Helpers.Attachment>();

            try
            {
                //get org details for fetching org short code
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                // An unknown organisation stops the request with 404 before anything is parsed or
                // written.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                //get request values
                var request = HttpContext.Current.Request.Form.Get("Request");
                var requestFiles = HttpContext.Current.Request.Files;
                var model = new CreateRiskAssessmentDTO();
                if (!string.IsNullOrWhiteSpace(request))
                    model = Newtonsoft.Json.JsonConvert.DeserializeObject<CreateRiskAssessmentDTO>(request);

                else
                {
                    // A missing or blank "Request" field returns 400 and touches no data.
                    response.Status = ResponseStatus.Error;
                    response.Data = new ErrorResult<string>("Request body not found");
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    return response;
                }


                //Verify the incoming values
                response = await ValidateRiskAssessmentCreateRequestAsync(orgId, model);
                if (response.Status == ResponseStatus.Error)
                    return response;

                // When no site is given, an empty `LocationDBO` is kept, so the site short code
                // passed on to uid and document number generation comes from that default object.
                LocationDBO location = new LocationDBO();
                if (model.SiteId != null)
                {
                    location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, (int)model.SiteId);
                }

                // The HIRA module id is looked up once and used twice: for the submit notification
                // config and as `ModuleId` on the audit record written after the commit.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("HIRA");

                var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                var hiraSubmitNotificationConfig = FetchHiraSubmitNotificationConfig(moduleId, organisationPreferences, "HiraSubmitNotificationConfig");

                _repo.GetRiskAssessmentStatus(orgId, model.RiskAssessmentStatusId);

                var hiraTypeShortCode = _repo.GetRiskAssessmentTypeShortCode(orgId, model.RiskAssessmentTypeId);
                // A type with no short code ends the request with Error, because the uid and
                // document number cannot be built without it.
                if (string.IsNullOrWhiteSpace(hiraTypeShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Risk Assessment Type not found or has no short code.";
                    return response;
                }

                HIRAShortCodesDTO hiraShortCodes = new HIRAShortCodesDTO
                {
                    SiteShortCode = location.SiteShortCode,
                    OrganisationShortCode = org.OrganisationShortCode,
                    HiraTypeShortCode = hiraTypeShortCode
                };

                // The uid and document number are generated before the connection is opened and
                // the transaction begins, so their generation is not part of that transaction.
                var hiraUid = await GenerateHiraUidAsync(orgId, hiraShortCodes);
                var documentNumber = await GenerateHiraDocumentNumberAsync(orgId, hiraShortCodes);

                // `_conn` is opened here only. The `finally` block closes it, and per its comment
                // that rolls back the transaction if any return or exception comes before the
                // commit.
                _conn.Open();

                //start transaction
                var trans = _conn.BeginTransaction();

                RiskAssessmentDBO riskAssessment = new RiskAssessmentDBO
                {
                    Uid = hiraUid,
                    Title = model.Title,
                    DocumentNumber = documentNumber,
                    DepartmentId = model.DepartmentId,
                    RevisionNumber = model.RevisionNumber,
                    CompanyId = model.CompanyId,
                    RiskAssessmentTypeId = model.RiskAssessmentTypeId,
                    SiteId = model.SiteId,
                    NextRevisionDate = model.NextRevisionDate,
                    DueDate = model.DueDate,
                    RiskAssessmentStatusId = model.RiskAssessmentStatusId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow
                };

                if (model.DepartmentId != null)
                {
                    riskAssessment.DepartmentId = model.DepartmentId;
                }

                if (model.CompanyId != null)
                {
                    riskAssessment.CompanyId = model.CompanyId;
                }
                // `AspectImpactId` is not in the initializer above, so it is set on the record
                // only when the request supplies it.
                if (model.AspectImpactId !=null)
                {
                    riskAssessment.AspectImpactId = model.AspectImpactId;
                }

                // The score is computed from the requested activities. When
                // `RiskAssessmentActivityConfig` is null, null is passed in.
                riskAssessment.RiskScore = await GetRiskScoreAsync(model.RiskAssessmentActivityConfig?.Activities, orgId);

                // The generated key is copied back onto the object, because every later insert and
                // the returned data depend on `riskAssessment.Id`.
                int id = await _repo.InsertRiskAssessment(riskAssessment, trans);
                riskAssessment.Id = id;

                await InsertRiskAssessmentActivityConfig(model.RiskAssessmentActivityConfig, orgId, riskAssessment.Id, model.DepartmentId, trans);
                // The saved configuration is read back and attached to the record. It is reused
                // after the commit to build the audit checks.
                riskAssessment.RiskAssessmentActivityConfig = await _repo.GetRiskAssessmentActivityConfigAsync(riskAssessment.Id);

                //save selected tasks if the risk assessment type is JSA
                if (model.TaskIds != null && model.TaskIds.Count > 0)
                     await _repo.InsertRiskAssessmentAssociatedTasks(riskAssessment.Id, model.TaskIds);


                //update the audit log transition history
                await new AuditLogHistoryRepo(_conn).InsertIntoRiskAssessmentTransition(riskAssessment.Id, orgId);


                //Send approval notifications to users
                if (model.Approvers != null && model.Approvers.Any())
                {
                    // Each requested approver is mapped to a row for the new assessment.
                    // `LevelOfApproverString` keeps the enum name as text next to the enum value.
                    var approverList = model.Approvers.Select(approver => new RiskAssessmentApproverDBO
                    {
                        LevelOfApprover = approver.LevelOfApprover,
                        Sequence = approver.Sequence,
                        UserId = approver.UserId,
                        MimetoRoleId = approver.MimetoRoleId,
                        LevelOfApproverString = approver.LevelOfApprover.ToString(),
                        RiskAssessmentId = riskAssessment.Id,
                        Status = RecordStatus.Active,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    }).ToList();

                    // Persist approvers atomically within the outer transaction and await completion.
                    await _repo.BulkInsertRiskAssessmentApproversAsync(approverList, trans);

                    //Send invite notifications to the first approvers once submitted
                    RiskAssessmentStatusDBO statusDBO = _repo.GetRiskAssessmentStatus(orgId, model.RiskAssessmentStatusId);
                    // Invitations go out only when the chosen status is named exactly "Submit" or
                    // "Submitted". Any other status stores the approvers without notifying anyone.
                    if (statusDBO.Name == "Submit" || statusDBO.Name == "Submitted")
                    {
                        // Role-level approvers take priority: if any exist, all of them are
                        // invited whatever their sequence. User-level approvers are used only when
                        // there are no role rows, and then only those with Sequence 1. For
                        // example, a role row for user 5 and a sequence-1 user row for user 7
                        // invite only user 5.
                        var roleApprovers = approverList.Where(x => x.LevelOfApprover == RiskAssessmentApproverLevel.Role).ToList();
                        var userApprovers = approverList.Where(x => x.LevelOfApprover == RiskAssessmentApproverLevel.User && x.Sequence == 1).ToList();

                        List<int> userIds = new List<int>();

                        if (roleApprovers.Count > 0)
                        {
                            // Entries with a UserId of zero or less are dropped, so an approver
                            // list with no real user ids sends nothing.
                            userIds = roleApprovers.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();
                        }
                        else if (userApprovers.Count > 0)
                        {
                            userIds = userApprovers.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();
                        }

                        if (userIds.Count > 0)
                        {
                            // Duplicates are removed so a user listed more than once gets a single
                            // invitation.
                            var distinctUserIds = userIds.Distinct().ToList();
                            await SendApprovalInvitationNotificationAsync(distinctUserIds, riskAssessment.Id, orgId);
                        }

                    }
                }


                // Every uploaded file is checked before any file is saved. A file that fails to
                // convert, or has an unrecognised extension, ends the request with InvalidImage
                // before the commit.
                for (int i = 0; i < requestFiles.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(requestFiles[i]);
                    if (attachment != null && attachment.AttachmentType != null)
                    {
                        var attachmentType = AttachmentsHelper.GetFileAttachmentType(AttachmentsHelper.GetFileExtension(attachment.FileName));
                        if (attachmentType == null)
                        {
                            response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                            response.Status = ResponseStatus.Error;
                            return response;
                        }

                        attachmentTypes.Add(attachmentType);
                        attachments.Add(attachment);
                    }
                    else
                    {
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                }

                //save attachments
                var attachmentsDBO = new List<RiskAssessmentAttachmentDTO>();
                // Files are written to the folder named by the RISK_ASSESSMENT_ATTACHMENTS_FOLDER
                // app setting under the organisation. An empty returned path counts as a failure
                // and stops the request with InvalidImage.
                for (int i = 0; i < attachments.Count; i++)
                {
                    var savedPath = AttachmentsHelper.SaveAttachment(attachments[i], ConfigurationManager.AppSettings["RISK_ASSESSMENT_ATTACHMENTS_FOLDER"], orgId);
                    if (string.IsNullOrWhiteSpace(savedPath))
                    {
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    attachmentsDBO.Add(new RiskAssessmentAttachmentDTO
                    {
                        AttachmentTypeName = Convert.ToString(attachmentTypes[i].Value),
                        Path = savedPath,
                        EntityType = EntityType.RiskAssessments,
                        EntityId = riskAssessment.Id,
                        FileName = attachments[i].FileName,
                        Created = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId
                    });
                }

                _repo.InsertRiskAssessmentAttachments(attachmentsDBO);
                // The attachment rows are kept on the record so the returned data includes them.
                riskAssessment.Attachments = attachmentsDBO;

                // Create risk assessment reminders
                if (model.RemindersConfig != null && model.RemindersConfig.Count > 0)
                {
                    _logger.Info($"[RISK ASSESSMENT] Processing risk assessment reminders");
                    await CreateRiskAssessmentRemindersAsync(model, riskAssessment, trans);
                }
                else
                {
                    _logger.Info($"[RISK ASSESSMENT] No risk assessment reminders to process");
                }



                // Everything before this line can still be discarded. Any exception after it
                // returns Error, yet the assessment stays saved.
                trans.Commit();

                // The record is reloaded after the commit to get display names such as site, type,
                // company, department and status for the audit entry and notifications.
                var hiraDBO = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessment.Id).ConfigureAwait(false);

                new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

                var hiraAuditLogData = new AuditLogRiskAssessmentDTO
                {
                    SiteName = hiraDBO.SiteName,
                    HiraType = hiraDBO.RiskAssessmentTypeName,
                    HiraName = hiraDBO.Title,
                    CompanyName = hiraDBO.CompanyName,
                    DepartmentName = hiraDBO.DepartmentName,
                    HiraStatus = hiraDBO.RiskAssessmentStatusName,
                    RevisionNumber = hiraDBO.RevisionNumber,
                    AssociatedTasks = _repo.GetTaskNames(orgId, model.TaskIds)
                };

                // The next revision date is added to the audit data only when present, formatted
                // as a string by `DateConversionHelper`.
                if (hiraDBO.NextRevisionDate.HasValue)
                {
                    hiraAuditLogData.NextRevisionDate = DateConversionHelper.ConvertDateToString(hiraDBO.NextRevisionDate.Value);
                }


                // Logged as a creation, with null as the old value because nothing existed before.
                await LogAuditAsync(riskAssessment.Id, AuditLogEntityType.RiskAssessment, AuditLogChangeType.Created, null, hiraAuditLogData);

                var riskAssessmentActivityConfig = riskAssessment.RiskAssessmentActivityConfig;
                // If the configuration read back earlier came out null, it is fetched once more
                // before the audit checks are built.
                if (riskAssessmentActivityConfig == null)
                {
                    riskAssessmentActivityConfig = await _repo.GetRiskAssessmentActivityConfigAsync(riskAssessment.Id).ConfigureAwait(false);
                }

                var checks = BuildAuditChecksFromConfig(riskAssessmentActivityConfig);


                var auditUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);



                var auditUserUserDetails =
                    await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                var roleIds =
                    new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                        .Where(r => r.MimetoRoleId != null)
                        .Select(r => (int)r.MimetoRoleId)
                        .ToList();

                // Takes the first MIMETO role of the current user, or null when the user has none;
                // this is stored as the role on the transition history entry.
                int? userId = roleIds.Count > 0 ? roleIds.First() : (int?)null;

                // Any section files found in the request's activity configuration are attached to
                // the transition history entry.
                var commentData = ExtractCommentFromActivityConfig(model.RiskAssessmentActivityConfig);

                //Transition history
                var editTransitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = "",
                    WorkflowStateId = null,
                    StateTypeId = null,
                    Trigger = "",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = auditUserUserDetails?.DisplayName,
                    UserMimetoRoleId = userId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = auditUserUserDetails?.Photo,
                    SectionFiles = commentData.SectionFiles
                };

                // A second audit record is written for the HIRA module with no old value; its new
                // value holds the checks built from the activity configuration.
                var auditDbo = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = riskAssessment.Id,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogRiskAssessmentAuditDbo
                    {
                        Checks = checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = auditUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = editTransitionHistory
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditDbo);


               
                //send notifications when HIRA is initiated or created
                await NotifyUsersOnHiraCreationForAllSites(orgId, hiraDBO);

                // The submit notification is sent only when a HiraSubmitNotificationConfig was
                // found for the HIRA module in the organisation preferences.
                if (hiraSubmitNotificationConfig != null)
                {
                    await SendRiskAssessmentSubmitNotification(hiraSubmitNotificationConfig, hiraDBO);
                }

                // The returned data is the object built in this method, with its id, activity
                // configuration and attachments filled in, not the reloaded `hiraDBO`.
                response.Data = new DataResult<RiskAssessmentDBO>(riskAssessment);
                response.Message = "Risk Assessment created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Any exception turns into an Error response carrying the exception message and is
                // logged. It does not propagate to the caller.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
                _logger.Error(ex);
            }
            finally
            {
                // Closing the connection rolls back any transaction that was not committed.
                _conn.Close();
            }

            // Reached after the success path or the catch. Early returns inside the `try` leave
            // the method sooner, but the `finally` block still runs for them.
            return response;
        }
    }
}
