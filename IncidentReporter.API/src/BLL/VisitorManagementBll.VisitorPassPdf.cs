/*
 * Handles a request that turns a visitor record into a rendered pass file, gated by a one-time
 * code. The photo, optional workflow trigger, actor context and code are read from the current
 * HTTP request and checked. If a photo is present it may be saved to the visitor's user. The pass
 * is then rendered through CreateVisitorPdfWithCheckListAsync, after which the code is consumed,
 * the optional workflow transition runs, and the file is uploaded and sent to the visitor. Every
 * check and the render happen before consumption, so a rejected request leaves the code usable.
 * VisitorPassPayloadContext holds values set by its creator and turns them into the JSON payload
 * the report renderer receives.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using static IncidentReporter.API.Helpers.AttachmentsHelper;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Configuration;
using IncidentReporter.API.BLL;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        // ─── Export Visitor Pass PDF ──────────────────────────────────────────────

        public async Task<BaseResponse> ExportVisitorPassPdfAsync(
            int orgId,
            int visitorManagementId)
        {
            // Starts as Fail so each early return below reports failure unless it changes the
            // status; only the final path sets Success, and the catch sets Error.
            BaseResponse responseModel = new BaseResponse(
                ResponseStatus.Fail
            );

            try
            {
                // Each value comes straight from the current request; file is null when no part
                // named File was posted, and missing form fields come back null.
                var file = HttpContext.Current.Request.Files["File"];
                string startTrigger = HttpContext.Current.Request.Form["StartTrigger"];
                string actorContextJson = HttpContext.Current.Request.Form["ActorContext"];
                string resolvedOtp = HttpContext.Current.Request.Form["Otp"];

                // A blank code is refused before any repository call, with the same message as a
                // code that fails the stored check.
                if (string.IsNullOrWhiteSpace(resolvedOtp))
                {
                    responseModel.ErrorCode = ErrorCode.INVALID_PASS_OTP;
                    responseModel.Message = "Invalid or already used OTP.";
                    return responseModel;
                }

                // Stays null when the field is blank, and that null is passed on unchanged to the
                // workflow handler and the check-in notification.
                Dictionary<string, List<int>> actorContext = null;
                if (!string.IsNullOrWhiteSpace(actorContextJson))
                {
                    try
                    {
                        // Expected shape is an object of arrays of user ids, for example
                        // {"approvers":[12,15]}; malformed JSON returns Fail with a message but no
                        // ErrorCode.
                        actorContext = JsonConvert
                            .DeserializeObject<Dictionary<string, List<int>>>(
                                actorContextJson
                            );
                    }
                    catch (JsonException)
                    {
                        responseModel.Message =
                            "ActorContext must be a valid JSON object of string keys to arrays of user ids.";
                        return responseModel;
                    }
                }

                // Require a photo where the organisation mandates visitor image capture.
                if (await IsVisitorImageCaptureMandatoryAsync(orgId).ConfigureAwait(false))
                {
                    // This check covers only whether a photo is present. Its type is checked
                    // further down, before the code is consumed.
                    if (file == null || file.ContentLength <= 0)
                    {
                        // Reached only when the organisation requires a photo; otherwise a missing
                        // file is allowed.
                        responseModel.ErrorCode = ErrorCode.ATTACHMENT_UPLOAD_FAIL;
                        responseModel.Message =
                            "A photo is required to generate the visitor pass for this organisation.";
                        return responseModel;
                    }
                }

                // The module id is looked up by its display name and is reused for the file
                // extension, the render and the workflow transition.
                var alratecRepo = new TaltetorRepo(_conn);
                int mimetoModuleId = alratecRepo.GetMimetoModuleIdByModuleName("Visitor Management");

                var visitor = await _visitorManagementRepo
                    .GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);

                if (visitor == null)
                {
                    responseModel.ErrorCode = ErrorCode.VISITOR_MANAGEMENT_RECORD_NOT_FOUND;
                    // The only early return here that sets an HTTP status code.
                    responseModel.HttpStatusCode = 404;
                    return responseModel;
                }

                // Check OTP validity first — before any state changes
                bool otpValid = await _visitorManagementRepo
                    .IsPassOtpValidAsync(orgId, visitorManagementId, resolvedOtp)
                    .ConfigureAwait(false);

                // This only reads whether the code is valid; it is not spent until
                // ConsumePassOtpAsync further down.
                if (!otpValid)
                {
                    responseModel.ErrorCode = ErrorCode.INVALID_PASS_OTP;
                    responseModel.Message = "Invalid or already used OTP.";
                    return responseModel;
                }

                // Slashes are replaced so the uid can serve as one path segment and part of a file
                // name, for example "VM/0007" becomes "VM_0007"; a null Uid stays null.
                string visitorUid = visitor.Uid?.Replace('/', '_');

                var attachmentFolder = ConfigurationManager.AppSettings[
                    "VISITOR_MANAGEMENT_ATTACHMENTS_FOLDER"
                ];

                // This check runs before the code is consumed, so a missing setting leaves the
                // visitor's code unused.
                if (string.IsNullOrWhiteSpace(attachmentFolder))
                {
                    responseModel.Message =
                        "Configuration key 'VISITOR_MANAGEMENT_ATTACHMENTS_FOLDER' is missing or empty.";
                    // Status is Error rather than Fail, which marks a configuration problem
                    // instead of a bad request.
                    responseModel.Status = ResponseStatus.Error;
                    return responseModel;
                }

                // The setting is a composite format string taking the org id as {0} and the
                // cleaned uid as {1}; "Attachments/{0}/VM/{1}" with org 5 and "VM_0007" gives
                // "Attachments/5/VM/VM_0007".
                var attachmentDirPath = string.Format(attachmentFolder, orgId, visitorUid);

                // An optional photo is still type-checked whenever one is sent, even if the
                // organisation does not require it.
                if (file != null && file.ContentLength > 0)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(file);
                    // Only image attachments are accepted. Anything else ends the request with
                    // Fail before the code is consumed.
                    if (
                        attachment == null
                        || attachment.AttachmentType != AttachmentType.Image
                    )
                    {
                        responseModel.Message = "Upload request contains invalid attachment.";
                        return responseModel;
                    }

                    // Without a linked user there is nowhere to store the picture, so it is
                    // dropped and the request carries on.
                    if (visitor.VisitorUserId == null || visitor.VisitorUserId <= 0)
                    {
                        LogInfo(
                            "[VM-ExportPass] Visitor user not yet created — skipping photo save " +
                            $"for visitorManagementId={visitorManagementId}.",
                            null,
                            "ExportVisitorPassPdfAsync"
                        );
                    }
                    else
                    {
                        var userAttachmentFolder = ConfigurationManager.AppSettings[
                            "USERS_ATTACHMENTS_FOLDER"
                        ];
                        // The photo goes to the users folder, not the visitor's attachment folder,
                        // and its returned relative path becomes the user's picture.
                        var photoRelPath = AttachmentsHelper.SaveAttachment(
                            attachment,
                            userAttachmentFolder
                        );

                        var usersRepo = new UsersRepo(_connectionString);
                        usersRepo.UpdateUserPicture(new UserDBO
                        {
                            Id = visitor.VisitorUserId.Value,
                            Photo = photoRelPath
                        });
                    }
                }

                // The organisation's time zone is passed to the file-name builder.
                var timeZone = new OrganisationRepo(_conn)
                    .GetTimeZoneByOrgId(orgId);

                // Resolve the configured file extension for this org/module/category
                string fileExtension = await JsReportPdfExportHelper
                    .GetConfiguredFileExtensionAsync(
                        _connectionString,
                        orgId,
                        mimetoModuleId,
                        visitor.CategoryId,
                        null
                    ).ConfigureAwait(false);

                // The name combines the fixed prefix, the cleaned uid, the category name, the
                // configured extension and the time zone.
                string newAttachmentName =
                    JsReportPdfExportHelper.BuildExportFileName(
                        "TELMEVO_Visitor_Pass_",
                        visitorUid,
                        visitor.CategoryName,
                        fileExtension,
                        timeZone
                    );

                // The relative path is kept for the upload key, the response and the notification;
                // the absolute path is where the renderer writes the file.
                string attachmentRelativePath = Path.Combine(attachmentDirPath, newAttachmentName);

                // MapPath resolves the "~"-rooted path against the web application's root folder
                // on disk.
                string absoluteAttachmentPath = HttpContext.Current.Server.MapPath(
                    Path.Combine("~", attachmentRelativePath)
                );

                // A false result means no template is set up for this module and category; the
                // code has not been consumed at that point.
                var pdfBuilt = await CreateVisitorPdfWithCheckListAsync(
                    visitor, orgId, visitorManagementId, absoluteAttachmentPath, mimetoModuleId, null
                ).ConfigureAwait(false);

                if (!pdfBuilt)
                {
                    responseModel.Message = "PDF template is not configured for this module/category.";
                    return responseModel;
                }

                // Consume the OTP only once the request has passed its checks and the pass is
                // rendered, before the workflow transition, the upload and the notifications.
                // Guards against double-consumption from concurrent requests.
                int rowsAffected = await _visitorManagementRepo
                    .ConsumePassOtpAsync(orgId, visitorManagementId, resolvedOtp)
                    .ConfigureAwait(false);

                // Zero rows means another request spent the code between the validity check and
                // this call, so this one is answered as if the code were invalid.
                if (rowsAffected <= 0)
                {
                    LogInfo(
                        "[VM-ExportPass] ConsumePassOtpAsync affected 0 rows for " +
                        $"visitorManagementId={visitorManagementId} — OTP already consumed " +
                        "by a concurrent request.",
                        null,
                        "ExportVisitorPassPdfAsync"
                    );
                    responseModel.ErrorCode = ErrorCode.INVALID_PASS_OTP;
                    responseModel.Message = "Invalid or already used OTP.";
                    return responseModel;
                }

                // Both stay null when no trigger is sent, which skips the transition and the
                // check-in step below.
                VisitorManagementDbo currentVisitor = null;
                EntityStateTransitionResponseDto stateTransitionResult = null;

                if (!string.IsNullOrWhiteSpace(startTrigger))
                {
                    // The stored record is re-read for its current state and creator, which the
                    // transition needs alongside the visitor DTO.
                    currentVisitor = await _visitorManagementRepo
                        .GetRecordByIdAsync(orgId, visitorManagementId)
                        .ConfigureAwait(false);

                    var workflowDimensions =
                        EntityStateWorkflowHandler.GetWorkflowDimensions(visitor.CategoryId);

                    // Roles are looked up for the calling user, not the visitor.
                    var userMimetoRoles = new UsersRepo(_conn)
                        .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);

                    // Roles with no MIMETO role id are dropped, so the handler only receives concrete
                    // role ids.
                    var currentUserRoleIds = userMimetoRoles
                        .Where(x => x.MimetoRoleId.HasValue)
                        .Select(x => x.MimetoRoleId.Value)
                        .ToList();

                    // The response model is handed to the handler; on an unsuccessful result this
                    // method returns it without adding a message, and the code stays consumed
                    // because nothing here restores it.
                    stateTransitionResult = await new EntityStateWorkflowHandler()
                        .ExecuteWorkflowTransitionAsync(
                            orgId,
                            mimetoModuleId,
                            currentVisitor.Id,
                            currentVisitor.VisitorState,
                            _currentUserDetails.CurentUserId,
                            currentUserRoleIds,
                            currentVisitor.CreatedBy,
                            startTrigger,
                            null,
                            responseModel,
                            null,
                            workflowDimensions,
                            actorContext,
                            null
                        ).ConfigureAwait(false);

                    if (!stateTransitionResult.IsSuccess)
                    {
                        return responseModel;
                    }
                }

                // Upload happens only after any requested transition has succeeded, copying the
                // rendered file from its absolute path to the relative key.
                UploadFileToS3(absoluteAttachmentPath, attachmentRelativePath);

                // The check-in step and its notifications run only when the transition actually
                // changed the entity's state.
                if (stateTransitionResult != null && stateTransitionResult.IsEntityStateChanged)
                {
                    await ApplyCheckInStateAndNotifyAsync(
                        orgId,
                        visitor,
                        currentVisitor,
                        stateTransitionResult,
                        actorContext
                    ).ConfigureAwait(false);
                }

                // The visitor is sent the pass whether or not a trigger was given.
                NotifyVisitorWithGatePassPdf(orgId, visitorManagementId, visitor, attachmentRelativePath);

                // otpConsumed is always true here, since zero affected rows has already returned.
                responseModel.Data = new
                {
                    export = new ExportResponse { FilePath = attachmentRelativePath },
                    otpConsumed = rowsAffected > 0
                };
                responseModel.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Any exception, including one raised after the code was consumed, ends in Error
                // with a generic message, while the details go only to the log.
                LogError(ex, null, "ExportVisitorPassPdfAsync");
                responseModel.Status = ResponseStatus.Error;
                responseModel.Message = "An unexpected error occurred.";
            }

            return responseModel;
        }

        /// <summary>
        /// Holds every value needed for a pass render as plain fields, which must be set before
        /// BuildRenderPayloadAsync runs because the visitor is read without a null check.
        /// </summary>
        private sealed class VisitorPassPayloadContext
        {
            public VisitorManagementResponseDto visitor;
            public int orgId;
            public string organisationName;
            public string orgBannerPath;
            public string moduleCustomName;
            public string visitorPhotoUrl;
            public JToken checksToken;
            public string transitionHistory;
            public string timeZone;
            public Dictionary<int, string> userIdNameMap;
            public Dictionary<int, Dictionary<int, string>> moduleAssociationNameMap;
            public List<ActionTrackerLinkedDbo> associatedActionTrackers;

            /// <summary>
            /// Builds the entity object with missing strings as empty strings, missing nullable
            /// numbers as JSON null and dates in round-trip "o" format, while VisitorPhoto is
            /// passed through and may be null. StatusName and VisitorStatusName carry the same
            /// value.
            /// </summary>
            internal Task<JObject> BuildRenderPayloadAsync()
            {
                var entity = new JObject
                {
                    ["Id"] = visitor.Id,
                    ["Uid"] = visitor.Uid ?? string.Empty,
                    ["OrganisationId"] = orgId,
                    ["OrganisationName"] = organisationName ?? string.Empty,
                    ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                    ["SiteId"] = visitor.SiteId,
                    ["SiteName"] = visitor.SiteName ?? string.Empty,
                    ["CategoryId"] = visitor.CategoryId,
                    ["CategoryName"] = visitor.CategoryName ?? string.Empty,
                    ["StatusName"] = visitor.VisitorStatusName ?? string.Empty,
                    ["VisitorStatusName"] = visitor.VisitorStatusName ?? string.Empty,
                    ["VisitorStatusId"] = visitor.VisitorStatusId,
                    ["CreatedOn"] = visitor.CreatedOn.ToString("o"),
                    ["ModifiedOn"] = visitor.ModifiedOn.ToString("o"),
                    ["InitiatedBy"] = visitor.InitiatedBy,
                    ["InitiatedByName"] = visitor.InitiatedByName ?? string.Empty,
                    ["VisitorUserId"] = visitor.VisitorUserId.HasValue
                        ? JToken.FromObject(visitor.VisitorUserId.Value)
                        : JValue.CreateNull(),
                    ["PersonToVisitUserId"] = visitor.PersonToVisitUserId.HasValue
                        ? JToken.FromObject(visitor.PersonToVisitUserId.Value)
                        : JValue.CreateNull(),
                    ["PersonToVisitName"] = visitor.PersonToVisitName ?? string.Empty,
                    ["InductionScore"] = visitor.InductionScore.HasValue
                        ? JToken.FromObject(visitor.InductionScore.Value)
                        : JValue.CreateNull(),
                    ["InductionResult"] = visitor.InductionResult ?? string.Empty,
                    ["InductionStatus"] = visitor.InductionStatus ?? string.Empty,
                    ["ModuleCustomName"] = moduleCustomName ?? string.Empty,
                    ["VisitorPhoto"] = visitorPhotoUrl,
                };

                // The base payload wraps the entity with the checks, the transition history
                // converted to a token, the time zone and the id-to-name lookups.
                var render = JsReportNormaliser.BuildBasePayload(
                    "Visitor Management",
                    entity,
                    checksToken,
                    InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                    null,
                    timeZone,
                    userIdNameMap,
                    moduleAssociationNameMap
                );

                // Media URLs are normalised after the action trackers are added, so links inside
                // the tracker entries are normalised too.
                JsReportPdfExportHelper.ApplyAssociatedActionTracker(render, associatedActionTrackers);
                JsReportNormaliser.NormaliseMediaUrls(render);

                // All of the work is synchronous, so the payload is returned in an
                // already-completed task.
                return Task.FromResult(render);
            }
        }
    }
}
