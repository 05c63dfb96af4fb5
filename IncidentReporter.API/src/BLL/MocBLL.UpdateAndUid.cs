/*
 * Handles the update of an MOC request, attachment uploads, UID and short-code generation, and the
 * submit notification, all sharing _conn, _repo and _currentUserDetails. An update first runs
 * read-only validation against the category's configuration JSON. It then opens the connection and
 * a transaction and updates the request row. Approvers and checks are deleted and rebuilt from the
 * request, and clarification rows are repointed to the new approver ids. Clarifications, the audit
 * log and reminders follow, then the commit, and only after that the optional comment. The UID is
 * built from an organisation-configured attribute list plus a five-digit serial one above the
 * highest existing match.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System.Transactions;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;
using NLog;
using AngleSharp;
using AngleSharp.Dom;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse rather than throwing. Early validation exits set 400 or 404, and
        /// Status becomes Success only at the very end.
        /// </summary>
        public async Task<BaseResponse> UpdateMoc(int orgId, int mocId, UpdateMocRequestDTO request)
        {
            // Starts as Fail, so every early return that leaves Status alone reports a failure.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch can roll back. It stays null until
            // BeginTransaction and is reset to null after Commit, so the catch rolls back only an
            // open transaction.
            MySqlTransaction transaction = null;

            try
            {
                // Validation runs before the connection is opened, so rejected input touches no
                // data.
                var validation = await ValidateMocUpdateInput(orgId);
                if (!validation.IsValid)
                {
                    response.Message = validation.Message;
                    response.HttpStatusCode = 400;
                    return response;
                }
                var existing = await _repo.GetMocRequestById(orgId, mocId);
                if (existing == null)
                {
                    response.Message = "MOC Request not found";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // The category's configuration JSON is the schema for the submitted checks. A
                // missing configuration or MocChecks becomes "{}", which has no Sections token and
                // is rejected just below.
                var configJson = (await _repo.GetMocCategoryById(orgId, request.CategoryId)).ConfigurationJson ?? "{}";
                string dataJson = request.MocChecks?.ToString(Formatting.None) ?? "{}";
                var configSections = JObject.Parse(configJson).SelectToken("Sections");
                var dataSections = JObject.Parse(dataJson).SelectToken("Sections");

                // Both documents must have a top-level Sections token. For example, a request
                // without MocChecks parses "{}", SelectToken returns null and this branch returns.
                if (configSections == null || dataSections == null)
                {
                    response.Message = "Missing Sections in config or input";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // The structural check of the submitted data runs before the schema comparison,
                // and any non-Success result is passed back with its own status and message.
                var jsonResponse = JsonSanitizationHelper.ValidateJsonStructure(dataJson, false);
                if (jsonResponse.Status != ResponseStatus.Success)
                {
                    response.Message = jsonResponse.Message;
                    response.Status = jsonResponse.Status;
                    return response;
                }

                // Compares the submitted checks with the category configuration, and stops on any
                // non-Success result.
                var r = JsonSanitizationHelper.CompareJsonSchema(configJson, dataJson);
                if (r.Status != ResponseStatus.Success)
                {
                    response.Message = r.Message;
                    response.Status = r.Status;
                    return response;
                }

                // Read before any write, giving a string such as "Name (Role), Name (Role)" for
                // the audit entry. It stays null when there are no approvers.
                var existingApprovers = await _repo.GetApproversByMocId(mocId);
                string existingApproverDetails = null;
                if (existingApprovers != null && existingApprovers.Any())
                {
                    existingApproverDetails = string.Join(", ", existingApprovers.Select(a => $"{a.UserName} ({a.MimetoRoleName})"));
                }

                // The connection is opened only after all read-only checks, and the finally block
                // closes it on every path.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Only these editable fields are copied onto the loaded record, and fields such as
                // Uid are left as loaded.
                existing.SiteId = request.SiteId;
                existing.Location = request.Location;
                existing.DepartmentId = request.DepartmentId;
                existing.CategoryId = request.CategoryId;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                existing.ModifiedOn = DateTime.UtcNow;
                existing.DueDate = request.DueDate;
                existing.Description = request.Description;

                // Update moc request
                if (!_repo.UpdateMocRequest(existing, transaction))
                {
                    transaction.Rollback();
                    response.Message = "Failed to update MOC request.";
                    return response;
                }

                // Snapshot of the current approver row ids, taken before the delete, so
                // clarifications that point at old rows can be moved to the rows inserted below.
                IList<ApproverKeyDTO> oldApproverKeyMap = await _repo.GetApproverKeyMapAsync(mocId, transaction);
                var oldApproverIdByKey = new Dictionary<string, int>();
                // Keys combine level and user. When two rows share a key, the first id read wins
                // and later ones are ignored.
                for (int i = 0; i < oldApproverKeyMap.Count; i++)
                {
                    var oldEntry = oldApproverKeyMap[i];
                    var key = BuildApproverKey(oldEntry.LevelOfApprover, oldEntry.UserId);
                    if (!oldApproverIdByKey.ContainsKey(key))
                    {
                        oldApproverIdByKey.Add(key, oldEntry.Id);
                    }
                }

                // Approvers and checks are replaced wholesale rather than diffed, so each update
                // gives approver rows new ids.
                bool deleted = await _repo.DeleteApproversAndChecksByMocId(existing.Id, transaction);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Failed to remove existing approvers and checks for the MOC.";
                    return response;
                }

                // Builds one row per requested approver, with ApproverLevelString as the enum's
                // ToString text. A null Approvers list makes Select throw, and the outer catch
                // then rolls back.
                var approvers = request.Approvers.Select(a => new MocApproverDBO
                {
                    MocId = mocId,
                    MimetoRoleId = a.MimetoRoleId,
                    UserId = a.UserId,
                    IsApproved = a.IsApproved,
                    ApproverLevel = a.ApproverLevel,
                    ApproverLevelString = a.ApproverLevel.ToString(),
                    Sequence = a.Sequence,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                }).ToList();

                // The insert failure is caught here so the transaction is rolled back with a
                // specific message instead of the generic one.
                try
                {
                    await _repo.BulkInsertMocApprovers(approvers, orgId, transaction);
                }
                catch
                {
                    transaction.Rollback();
                    response.Message = "Failed to insert approver details during MOC update.";
                    return response;
                }

                // Read on the same transaction, so the rows just inserted are visible with their
                // new ids.
                IList<ApproverKeyDTO> newApproverKeyMap = await _repo.GetApproverKeyMapAsync(mocId, transaction);
                var newApproverIdByKey = new Dictionary<string, int>();
                for (int i = 0; i < newApproverKeyMap.Count; i++)
                {
                    var newEntry = newApproverKeyMap[i];
                    var key = BuildApproverKey(newEntry.LevelOfApprover, newEntry.UserId);
                    if (!newApproverIdByKey.ContainsKey(key))
                    {
                        newApproverIdByKey.Add(key, newEntry.Id);
                    }
                }

                // A remap is produced only for keys present both before and after whose id
                // changed. For example, old "LevelOne|42" → 17 and new "LevelOne|42" → 23 give
                // 17→23. An approver who was removed has no new key and produces no remap.
                var approverIdRemaps = new List<ApproverIdRemapDTO>();
                foreach (var oldPair in oldApproverIdByKey)
                {
                    var key = oldPair.Key;
                    var oldApproverId = oldPair.Value;
                    int newApproverId;
                    if (newApproverIdByKey.TryGetValue(key, out newApproverId) && newApproverId != oldApproverId)
                    {
                        var remapDto = new ApproverIdRemapDTO
                        {
                            OldApproverId = oldApproverId,
                            NewApproverId = newApproverId
                        };
                        approverIdRemaps.Add(remapDto);
                    }
                }

                if (approverIdRemaps.Count > 0)
                {
                    // The repository call is skipped when no id changed.
                    await _repo.UpdateClarificationApproverIds(mocId, approverIdRemaps, transaction);
                }


                // Insert new checks
                var checkDto = new MocCheckDBO
                {
                    MocId = mocId,
                    Checks = dataJson,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                // Stores the validated dataJson string as the single checks record that replaces
                // the deleted ones.
                try
                {
                    await _repo.InsertMocChecks(checkDto, transaction);
                }
                catch
                {
                    transaction.Rollback();
                    response.Message = "Failed to insert MOC checks during update.";
                    return response;
                }

                // Clarifications are submitted before the commit. Only an Error status stops the
                // update, and a Fail result lets it continue.
                if (request.ClarificationRequest != null && request.ClarificationRequest.Any())
                {
                    var postClarificationsResponse = await SubmitClarificationCommentsAsync(orgId, mocId, request.ClarificationRequest).ConfigureAwait(false);
                    if (postClarificationsResponse.Status == ResponseStatus.Error)
                    {
                        response.Message = postClarificationsResponse.Message;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                }

                var existingMocAuditLogData = new AuditLogMocDTO
                {
                    Uid = existing.Uid,
                    SiteName = existing.SiteName,
                    Location = existing.Location,
                    CategoryName = existing.CategoryName,
                    DepartmentName = existing.DepartmentName,
                    Description = existing.Description,
                    DueDate = existing.DueDate,
                    Approvers = existingApproverDetails
                };

                // Read again after the update so the audit entry shows the joined display names,
                // such as SiteName and CategoryName, for the new values.
                var updatedMoc = await _repo.GetMocRequestById(orgId, mocId);

                var updatedApprovers = await _repo.GetApproversByMocId(mocId);
                string newApproverDetails = null;
                // Same "Name (Role)" format as the earlier approver string, so the two audit
                // values can be compared.
                if (updatedApprovers != null && updatedApprovers.Any())
                {
                    newApproverDetails = string.Join(", ", updatedApprovers.Select(a => $"{a.UserName} ({a.MimetoRoleName})"));
                }

                var updatedMocAuditLogData = new AuditLogMocDTO()
                {
                    Uid = updatedMoc.Uid,
                    SiteName = updatedMoc.SiteName,
                    Location = updatedMoc.Location,
                    CategoryName = updatedMoc.CategoryName,
                    DepartmentName = updatedMoc.DepartmentName,
                    Description = updatedMoc.Description,
                    DueDate = updatedMoc.DueDate,
                    Approvers = newApproverDetails
                };

                // Log audit after successful update
                await LogAuditAsync(mocId, AuditLogEntityType.Moc, AuditLogChangeType.Updated, existingMocAuditLogData, updatedMocAuditLogData );

                // Reminder handling logic
                if (request.RemindersConfig != null)
                {
                    // A null reminder list leaves reminders untouched. An empty list deletes both
                    // the reminders and their status rows, and a non-empty list is handed to
                    // UpdateMocRemindersAsync with the transaction.
                    if (request.RemindersConfig.Count > 0)
                    {
                        _logger.Info("[MOC] Updating moc reminders");
                        await UpdateMocRemindersAsync(request, existing, transaction);
                    }
                    else
                    {
                        // List is empty - delete existing reminders
                        _logger.Info("[MOC] No reminders provided. Deleting existing reminders for moc: {MocId}", mocId);
                        // Reminders are deleted before their status rows, and neither call is
                        // given the transaction.
                        await _repo.DeleteMocRemindersByMocId(mocId);
                        await _repo.DeleteMocReminderStatusByMocId(mocId);
                    }
                }
                else
                {
                    _logger.Info($"[MOC] No reminder config present in request. Skipping reminder update.");
                }


                // Cleared after Commit so that a later exception does not reach Rollback on a
                // committed transaction.
                transaction.Commit();
                transaction = null;

                // By this point the update is committed, so an Error from the comment step is
                // reported while the MOC changes stay saved.
                if (request.CommentRequest != null)
                {
                    var commentTransaction = _conn.BeginTransaction();
                    var commentResponse = await AddMOCCommentAsync(orgId, mocId, request.CommentRequest).ConfigureAwait(false);

                    if (commentResponse.Status == ResponseStatus.Error)
                    {
                        response.Message = commentResponse.Message;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    commentTransaction.Commit();
                    // On success the response carries the comment result as its Data.
                    response.Data = commentResponse.Data;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "MOC updated successfully.";

                return response;
            }
            catch (Exception ex)
            {
                // The null-conditional covers failures before BeginTransaction and after Commit,
                // when there is nothing to roll back.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateMoc");
                return response;
            }
            finally
            {
                // Runs on every return path, including the early ones before the connection was
                // opened.
                _conn.Close();
            }
        }

        /// <summary>
        /// Example: level "LevelTwo" and user 42 give "LevelTwo|42". A null level gives "|42", so
        /// it still matches other null-level rows for the same user.
        /// </summary>
        private static string BuildApproverKey(string levelOfApprover, int userId)
        {
            return (levelOfApprover ?? string.Empty) + "|" + userId;
        }


        /// <summary>
        /// Every multipart file and base64 file is validated before anything is written. The first
        /// failure returns Fail with its message and no file is saved.
        /// </summary>
        public async Task<BaseResponse> UploadFiles(int orgId, HttpRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // Size limits come from the current user's organisation settings, read through
                // _currentUserDetails.OrgId rather than the orgId argument.
                var organisationSettings = await organisationRepo.GetOrganisationSettings(_currentUserDetails.OrgId);

                //Attachment validations
                for (int parsedResult = 0; parsedResult < HttpContext.Current.Request.Files.Count; parsedResult++)
                {
                    // Files are read from HttpContext.Current here, while the processing below
                    // reads them through the request argument.
                    Attachment attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[parsedResult]);
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    // The limit depends on the detected attachment type, so a conversion without a
                    // type is rejected before this check.
                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, organisationSettings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }
                }

                // The base64 files of the form are written too, so they take the same checks.
                var base64Error = AttachmentsHelper.ValidateBase64Files(request, organisationSettings);
                if (base64Error != null)
                {
                    response.Message = base64Error;
                    return response;
                }

                // Upload directory setup
                string mocUploadFolder = string.Format(ConfigurationManager.AppSettings["MOC_ATTACHMENTS_FOLDER"], orgId);
                string uploadDirectory = Path.Combine(HttpContext.Current.Server.MapPath("~/" + mocUploadFolder));
                // CreateDirectory does nothing when the folder already exists, so repeated uploads
                // are fine.
                Directory.CreateDirectory(uploadDirectory);

                // Both processors append their results to this list, which is returned as Results
                // in the response data.
                var allAttachments = new List<object>();
                List<string> didPath = null;
                AttachmentsHelper.ProcessUploadedFiles(request, uploadDirectory, mocUploadFolder, allAttachments, didPath);
                AttachmentsHelper.ProcessBase64Files(request, uploadDirectory, mocUploadFolder, allAttachments);


                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Message = "Files uploaded successfully",
                    Results = allAttachments
                };
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UploadFiles");
            }
            return response;
        }

        /// <summary>
        /// Throws InvalidOperationException when the format is missing, has no attributes or names
        /// an unknown attribute. Callers must handle this exception, because no error response is
        /// built here.
        /// </summary>
        public async Task<string> GenerateMocUidAsync(int orgId, MocShortCodesDTO shortCodes)
        {

            var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);

            // PageFlags is a JSON array of objects, and the first object that has a
            // "MocUIDFormatOptions" key supplies the format.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
            var mocUidFormatObj = pageFlags.FirstOrDefault(p => p.ContainsKey("MocUIDFormatOptions"));
            if (mocUidFormatObj == null)
                throw new InvalidOperationException("MOC UID format options not found in PageFlags.");

            // Json.NET stores nested objects in a Dictionary<string, object> as JObject. Any other
            // value makes the "as" cast yield null, which is rejected below.
            var mocUidFormat = (mocUidFormatObj["MocUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();



            if (mocUidFormat == null || mocUidFormat.Attributes == null || !mocUidFormat.Attributes.Any())
                throw new InvalidOperationException("Invalid MOC UID format configuration.");

            // The separator defaults to "/". It joins the parts and also marks where the serial
            // starts in existing UIDs.
            string separator = mocUidFormat.Separator ?? "/";
            var optionalAttributes = mocUidFormat.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attr in mocUidFormat.Attributes)
            {
                // SiteShortCode is the only attribute that is skipped, and only when it is listed
                // as optional and empty. Other optional attributes are always added.
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attr)
                {
                    // The serial is not placed here. It is always appended last, wherever this
                    // attribute appears in the list.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "MocTypeShortCode":
                        parts.Add(shortCodes.MocTypeShortCode);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "M_SSC":
                        parts.Add("M");
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown MOC UID attribute: {attr}");
                }
            }

            // Example: attributes OrganisationShortCode, MocTypeShortCode and
            // FiveDigitSerialNumber with codes "ABC" and "ENG" give the prefix "ABC/ENG".
            string basePrefix = string.Join(separator, parts);

            var allMocUids = await _repo.GetExistingMocUids(orgId);
            var maxSerial = new List<int>();

            // Only UIDs whose whole remainder after prefix and separator parses as an int count.
            // "ABC/ENG/00007" yields 7, but "ABC/ENG/X/00001" is ignored. With an empty prefix,
            // the UID must start with the separator.
            foreach (var uid in allMocUids)
            {
                if (uid.StartsWith(basePrefix + separator) &&
                    int.TryParse(uid.Substring((basePrefix + separator).Length), out int serial))
                {
                    maxSerial.Add(serial);
                }
            }

            int nextSerial = 1; // default
            // With 7 as the highest match the next serial is 8. With no match it starts at 1.
            if (maxSerial.Any())
                nextSerial = maxSerial.Max() + 1;

            // D5 pads to five digits, so 8 becomes "00008". Serials of 100000 and above keep all
            // their digits.
            parts.Add(nextSerial.ToString("D5"));

            return string.Join(separator, parts);
        }


        /// <summary>
        /// Takes the uppercased first letter of up to three space-separated words and pads to three
        /// letters by repeating the last one. "change of plant" gives "COP", "heavy lift" gives
        /// "HLL", "safety" gives "SSS", and a blank input gives an empty string.
        /// </summary>
        private string GenerateMocShortCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Only spaces split words, so a word joined by a tab or hyphen counts as one.
            var words = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var shortCode = new StringBuilder();

            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                shortCode.Append(char.ToUpperInvariant(words[i][0]));
            }

            // Any input that gets past the blank check yields at least one letter, so this loop
            // always ends at three characters.
            while (shortCode.Length < 3 && shortCode.Length > 0)
            {
                shortCode.Append(shortCode[shortCode.Length - 1]);
            }

            return shortCode.ToString();
        }

        /// <summary>
        /// Sends nothing, and only logs, when no recipients are found or the MOC details are
        /// missing. Otherwise it builds a NOTIFICATION_FOR_MOC_CREATION event and pushes it to the
        /// configured queue topic.
        /// </summary>
        private async Task SendMocSubmitNotificationAsync(int mocId, int statusId, int orgId)
        {
            LogInfo($"Preparing to send MOC 'Submit' status change notification. MocId: {mocId}, OrgId: {orgId}",
                null, "SendMocSubmitNotificationAsync");

            var approvers = _repo.GetApproversByMocId(mocId, orgId);
            // LevelOne approvers are preferred. LevelTwo approvers are used only when there is no
            // LevelOne approver, and then only those with Sequence 1.
            var initialApprovers = approvers.Where(x => x.ApproverLevel == ApproverLevel.LevelOne).ToList();
            var firstLevelApprovers = approvers.Where(x => x.ApproverLevel == ApproverLevel.LevelTwo && x.Sequence == 1).ToList();

            List<int> userIds = new List<int>();
            // When LevelOne approvers exist but none has a positive UserId, the list stays empty
            // and the LevelTwo fallback is not tried.
            if (initialApprovers.Count > 0)
            {
                userIds = initialApprovers.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();
            }
            else if (firstLevelApprovers.Count > 0)
            {
                userIds = firstLevelApprovers.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();
            }

            if (!userIds.Any())
            {
                LogInfo($"WARNING: No approvers found for MOC. MocId: {mocId}, OrgId: {orgId}",
                    null, "SendMocSubmitNotificationAsync");
                return;
            }

            var organisationRepo = new OrganisationRepo(_conn);
            var organisationDBO = await organisationRepo.GetOrgById(orgId);

            var mocDetails = _repo.GetMocDetails(mocId, orgId);
            if (mocDetails == null)
            {
                LogInfo($"ERROR: MOC details not found. MocId: {mocId}, OrgId: {orgId}",
                    null, "SendMocSubmitNotificationAsync");
                return;
            }

            // The recipients travel as a JSON array string such as "[12,34]" inside the event.
            var approverIds = JsonConvert.SerializeObject(userIds);
            var notificationTemplateType = _repo.GetMocStatusById(statusId, orgId)?.PastTenseName;
            var changedBy = _currentUserDetails.CurentUserId;

            var usersRepo = new UsersRepo(_conn);
            var changedByName = usersRepo.GetUserNameById(changedBy);

            LogInfo($"Creating notification event. ChangedBy: {changedByName}, Approvers JSON: {approverIds}",
                null, "SendMocSubmitNotificationAsync");

            var notificationObject = new Event("NOTIFICATION_FOR_MOC_CREATION");

            notificationObject.Add("MocId", mocId.ToString());
            notificationObject.Add("ApproverIds", approverIds);
            notificationObject.Add("SiteName", mocDetails.SiteName);
            notificationObject.Add("CreatedBy", mocDetails.CreatedByUserName);
            notificationObject.Add("MocUid", mocDetails.MocUid);
            notificationObject.Add("OrgId", orgId);
            notificationObject.Add("OrganisationName", organisationDBO.OrganisationName);

            LogInfo($"NotificationObject: {JsonConvert.SerializeObject(notificationObject)}",
                null, "SendMocSubmitNotificationAsync");

            LogInfo($"Pushing MOC 'Submit' status change notification to NSQ for MocId: {mocId}",
                null, "SendMocSubmitNotificationAsync");

            // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting.
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

    }
}
