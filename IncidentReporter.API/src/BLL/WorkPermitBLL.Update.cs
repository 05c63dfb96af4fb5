/*
 * Updates a stored work permit for one organisation and returns a BaseResponse that carries the
 * status, message and HTTP code. The method first reads the stored permit and records its
 * before-state for the audit log. It then opens one MySQL transaction, checks the shift window
 * unless it is overridden, and rewrites the permit row. Next it brings job categories, approvers,
 * checks, company users, reminders and extensions in line with the request. Approver rows that
 * come back with new ids are remapped onto clarification records, matched by a key built from
 * approver level and user. After the commit, an optional comment is added under a second
 * transaction, and the connection is closed in the finally block on every path.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using IncidentReporter.API.Helpers;
using System.Security.Cryptography;
using System.Transactions;
using System.Web.Http.Results;
using Newtonsoft.Json.Linq;


namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        /// <summary>
        /// StartDate, EndDate, StartTime and EndTime on the request must be set, because they are
        /// read through .Value and casts further down. A missing one throws, and the catch block
        /// turns that into an Error response.
        /// </summary>
        public async Task<BaseResponse> UpdateWorkPermitAsync(int orgId, int workPermitId, UpdateWorkPermitRequestDTO request)
        {
            // The response starts as Fail, so any early return that sets no status reports failure
            // by default.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The orgId from the call overwrites the one in the request body. Later uses of
                // request.OrganisationId, such as company resolution and the company-user rows,
                // therefore match the caller's organisation.
                request.OrganisationId = orgId;
                // Validation runs before the connection is opened, so returning here leaves no
                // transaction to undo. The finally block still calls Close.
                var validation = await ValidateWorkPermitUpdateInput(orgId);
                if (!validation.IsValid)
                {
                    response.Message = validation.Message;
                    response.HttpStatusCode = 400;
                    return response;
                }



                var currentUserId = _currentUserDetails.CurentUserId;
                var existingWorkPermit = await _repo.GetWorkPermitById(orgId, workPermitId);
                if (existingWorkPermit == null)
                {
                    response.Message = "Work Permit not Found";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }
                var usersRepo = new UsersRepo(_conn);
                // The date format comes from app settings. If the key is missing, ToString(null)
                // falls back to the general date format.
                string dateFormate = ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"];
                string timeFormat = "hh:mm tt";

                // Date and time are stored separately and combined here. A StartDate at midnight
                // plus a StartTime of 08:30 gives 08:30 on that day.
                var previousWorkPermitStart = existingWorkPermit.StartDate.Date.Add(existingWorkPermit.StartTime);
                var previousWorkPermitEnd = existingWorkPermit.EndDate.Date.Add(existingWorkPermit.EndTime);

                // The same combination is built from the request. These values become the
                // after-state in the audit entry.
                var currentWorkPermitStart = request.StartDate.Value.Date.Add(request.StartTime.Value);
                var currentWorkPermitEnd = request.EndDate.Value.Date.Add(request.EndTime.Value);





                // The stored shift is fetched only so its name can appear in the before-snapshot.
                WorkPermitShiftTiming existingShift = null;
                if (existingWorkPermit.ShiftId != null)
                {
                    existingShift = await _repo.GetShiftByIdAsync(existingWorkPermit.ShiftId.Value);
                    // == shift old
                }




                // The requested shift supplies the after-snapshot's shift name, even when
                // OverrideShift skips the window check.
                WorkPermitShiftTiming newShift = null;
                if (request.ShiftId != null)
                {
                    newShift = await _repo.GetShiftByIdAsync(request.ShiftId.Value); // shift new

                }







                // The before-snapshot must be built here, before the field assignments below
                // overwrite existingWorkPermit. TypeOfPermit is also read now, while the old
                // category rows are still active.
                var description = new AuditLogWorkPermitDto
                {
                    SiteName = new IncidentsRepo(_conn).GetSiteNameBySiteId((int)existingWorkPermit.SiteId),
                    Department = _repo.GetDepartmentName(existingWorkPermit.OrganisationId, existingWorkPermit.DepartmentId),
                    DepartmentIncharge = existingWorkPermit.DepartmentInchargeId == null ? null : new UsersRepo(_conn).GetUserNameById(existingWorkPermit.DepartmentInchargeId),
                    TypeOfPermit = _repo.GetCategoryNamesByWorkPermitId(orgId, workPermitId),
                    Contractor = existingWorkPermit.Contractor,
                    Shift = existingShift?.Name,
                    WorkPermitDateStart = previousWorkPermitStart.ToString(dateFormate),
                    WorkPermitDateEnd = previousWorkPermitEnd.ToString(dateFormate),
                    WorkPermitTimeStart = previousWorkPermitStart.ToString(timeFormat),
                    WorkPermitTimeEnd = previousWorkPermitEnd.ToString(timeFormat),
                    IsManualPtw = existingWorkPermit.IsOnline == 0,
                    Description = existingWorkPermit.Description,
                    Location = existingWorkPermit.Location,
                };

                // Checks are serialised to compact JSON, and a null Checks becomes "{}". The same
                // string is stored in the checks row later, so this validation covers the
                // persisted value. A failing result is returned to the caller as it is.
                var checksJson = request.Checks != null ? JToken.FromObject(request.Checks) : null;
                string ids = checksJson?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                var sanitize = JsonSanitizationHelper.ValidateJsonStructure(ids, true);
                if (sanitize.Status != ResponseStatus.Success)
                {
                    return sanitize;
                }


                // The connection is opened only after the read-only lookups and validation. From
                // here on, repository writes are given this transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // The shift window is enforced only when OverrideShift is false and the shift,
                // both dates and both times are all present. With OverrideShift true, the permit
                // keeps its stored ShiftId.
                if (!request.OverrideShift && request.ShiftId != null && request.ShiftId != null &&
                         request.StartTime != null && request.EndTime != null && request.StartDate != null && request.EndDate != null)
                {
                    WorkPermitShiftTiming shift = await _repo.GetShiftByIdAsync(request.ShiftId.Value);
                    if (shift is null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Invalid Shift Selected for Work Permit";
                        response.HttpStatusCode = 404;
                        return response;
                    }

                    // The shift's EndTime is a string parsed as a TimeSpan, so a malformed value
                    // throws into the catch block. StartTimeHours is treated as the shift length,
                    // counted backwards from the end. For example, EndTime "06:00" with
                    // StartTimeHours 12 on the EndDate gives shiftEnd at 06:00 that day and
                    // shiftStart at 18:00 the day before, so overnight shifts are anchored to the
                    // end date.
                    TimeSpan shiftEndTime = TimeSpan.Parse(shift.EndTime);
                    TimeSpan shiftStartTime = TimeSpan.FromHours(shift.StartTimeHours);

                    DateTime shiftEnd = request.EndDate.Value.Date.Add(shiftEndTime);
                    DateTime shiftStart = shiftEnd - shiftStartTime;



                    DateTime startDateTime = request.StartDate.Value.Date.Add(request.StartTime.Value);
                    DateTime endDateTime = request.EndDate.Value.Date.Add(request.EndTime.Value);

                    // Only a start strictly later than the end is rejected, so equal start and end
                    // pass.
                    if (startDateTime > endDateTime)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Work Permit End Time Cannot Exceed Start Time";
                        response.HttpStatusCode = 400;
                        return response;
                    }

                    // Both bounds are inclusive. With a shift from 18:00 to 06:00 the next
                    // morning, a permit from 20:00 to 05:00 passes, while a 17:00 start fails the
                    // start check.
                    bool isStartInShift = startDateTime >= shiftStart;
                    bool isEndInShift = endDateTime <= shiftEnd;

                    if (!isStartInShift || !isEndInShift)
                    {
                        response.Status = ResponseStatus.Error;
                        // The range is shown in 12-hour clock form without the date.
                        response.Message = $"Work Permit Start and End times must fall within the shift range: {shiftStart:hh:mm:ss tt} to {shiftEnd:hh:mm:ss tt}.";
                        response.HttpStatusCode = 400;
                        return response;
                    }
                    // This is the only place that changes the permit's ShiftId, so it changes only
                    // after the window check passes.
                    existingWorkPermit.ShiftId = request.ShiftId.Value;
                }

                // The company id resolved here is stored on the permit together with the other
                // request fields.
                var companyId = await ResolveCompanyIdAsync(
                    request.CompanyId,
                    request.Contractor,
                    request.OrganisationId,
                    request.SiteId,
                    currentUserId);


                // These assignments change the in-memory entity only. UpdateWorkPermit persists
                // them inside the transaction.
                existingWorkPermit.SiteId = request.SiteId;
                existingWorkPermit.Location = request.Location;
                existingWorkPermit.DepartmentId = request.DepartmentId;
                existingWorkPermit.CategoryIds = request.CategoryIds;
                existingWorkPermit.ModifiedBy = _currentUserDetails.CurentUserId;
                existingWorkPermit.ModifiedOn = DateTime.UtcNow;
                existingWorkPermit.DueDate = request.DueDate;
                existingWorkPermit.IsOnline = request.IsOnline;
                existingWorkPermit.Description = request.Description;
                existingWorkPermit.DepartmentInchargeId = request.DepartmentInchargeId;
                existingWorkPermit.ProjectId = request.ProjectId;
                existingWorkPermit.StartDate = (DateTime)request.StartDate;
                existingWorkPermit.EndDate = (DateTime)request.EndDate;
                existingWorkPermit.StartTime = (TimeSpan)request.StartTime;
                existingWorkPermit.EndTime = (TimeSpan)request.EndTime;
                existingWorkPermit.Contractor = request.Contractor;
                existingWorkPermit.CompanyId = companyId;


                // A false result rolls back and returns with status Fail. No HTTP code is set on
                // this path.
                if (!_repo.UpdateWorkPermit(existingWorkPermit, transaction))
                {
                    transaction.Rollback();
                    response.Message = "Failed to Update Work Permit";
                    return response;
                }

                // The approver ids are captured before UpdateWorkPermitApprover runs, so each
                // approver position can be matched again afterwards. If two rows share a level and
                // user, the first one read wins.
                var existingApprovers = await _repo.GetApproverKeyMapAsync(workPermitId, transaction);
                var existingApproverMap = new Dictionary<string, int>();

                for (int i = 0; i < existingApprovers.Count; i++)
                {
                    var a = existingApprovers[i];
                    var key = WorkPermitBLL.BuildApproverKey(a.LevelOfApprover, a.UserId);
                    if (!existingApproverMap.ContainsKey(key))
                        existingApproverMap.Add(key, a.Id);
                }




                // Categories are compared only when the request lists some; a null or empty list
                // leaves the category rows untouched. For example, old {1,2,3} and new {2,4}
                // soft-delete 1 and 3, insert 4, and leave 2 as it is.
                var oldCategoryIds = _repo.GetJobCategoriesByWorkPermitId(workPermitId, orgId);

                if (request.CategoryIds != null && request.CategoryIds.Any())
                {
                    var toSoftDelete = oldCategoryIds.Except(request.CategoryIds).ToList();
                    var toInsert = request.CategoryIds.Except(oldCategoryIds).ToList();

                    if (toSoftDelete.Any())
                    {
                        await _repo.SoftDeleteWorkPermitJobTypes(workPermitId, toSoftDelete, transaction);
                    }



                    if (toInsert.Any())
                    {


                        var jobTypes = toInsert
                            .Select(jobId => new WorkPermitJobTypeDBO
                            {
                                WorkPermitId = workPermitId,
                                CategoryId = jobId,
                                Status = RecordStatus.Active,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow
                            })
                            .ToList();

                        await _repo.BulkInsertWorkPermitJobTypes(jobTypes, transaction);
                    }



                    toInsert = null;
                }





                // The approvers are rewritten inside the same transaction, so a later rollback
                // also undoes this step.
                await UpdateWorkPermitApprover(workPermitId, orgId, request.Approvers, request.CommentRequest, transaction);

                // The approver map is rebuilt with the same key rule, giving the after-state of
                // the approver rows.
                var newApprovers = await _repo.GetApproverKeyMapAsync(workPermitId, transaction);
                var newApproverMap = new Dictionary<string, int>();

                for (int i = 0; i < newApprovers.Count; i++)
                {
                    var a = newApprovers[i];
                    var key = WorkPermitBLL.BuildApproverKey(a.LevelOfApprover, a.UserId);
                    if (!newApproverMap.ContainsKey(key))
                        newApproverMap.Add(key, a.Id);
                }

                var mappingList = new List<ApproverIdRemapDTO>();

                // A remap is produced only for keys that exist both before and after with
                // different ids. Approvers that were added or removed get no entry. For example,
                // if level 1 with user 7 was row 40 and is now row 55, the mapping is 40 to 55.
                foreach (var kvp in existingApproverMap)
                {
                    var key = kvp.Key;
                    var oldId = kvp.Value;

                    if (newApproverMap.TryGetValue(key, out var newId))
                    {
                        if (oldId != newId)
                        {
                            var mapping = new ApproverIdRemapDTO
                            {
                                OldApproverId = oldId,
                                NewApproverId = newId
                            };

                            mappingList.Add(mapping);
                        }
                    }
                }






                // The clarification records are updated only when at least one approver id
                // actually changed.
                if (mappingList.Count > 0)
                {
                    await _repo.UpdateClarificationApproverIds(workPermitId, mappingList, transaction);
                }





                // Checks are replaced by deleting and then inserting. Closure checks are stored as
                // compact JSON, or as null when they are absent.
                var checks = new WorkPermitChecksDBO
                {
                    WorkPermitId = workPermitId,
                    Checks = ids,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active,
                    StringWorkPermitClosureChecks =
request.WorkPermitClosureChecks != null
    ? JToken.FromObject(request.WorkPermitClosureChecks).ToString(Newtonsoft.Json.Formatting.None)
    : null
                };


                // If either the delete or the insert fails, the whole update rolls back, including
                // the permit row and approvers. The caller gets a generic message and no exception
                // detail.
                try
                {
                    await _repo.DeleteChecksByWorkPermitId(workPermitId, transaction);
                    await _repo.InsertWorkPermitChecks(checks, transaction);
                }
                catch
                {
                    transaction.Rollback();
                    response.Message = "Failed to Insert Checks";
                    return response;
                }





                // The clarification comments call receives no transaction argument. An Error
                // result from it ends the method with that message.
                if (request.ClarificationRequest != null && request.ClarificationRequest.Any())
                {
                    var addCommentResponse = await SubmitClarificationCommentsAsync(orgId, workPermitId, request.ClarificationRequest).ConfigureAwait(false);
                    if (addCommentResponse.Status == ResponseStatus.Error)
                    {
                        response.Message = addCommentResponse.Message;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                }




                // Company users are soft-deleted without condition and then recreated from the
                // request. A null or empty list therefore leaves the permit with no active company
                // users.
                await _repo.SoftDeleteWorkPermitCompanyUsers(workPermitId, request.OrganisationId, transaction);
                if (request.WorkPermitCompanyUsers != null && request.WorkPermitCompanyUsers.Any())
                {
                    bool InValidRequest = false;
                    // All stops at the first invalid entry, because the lambda returns false once
                    // the flag is set. An entry is invalid only when company name, email and
                    // mobile number are all blank, so a mobile number alone is accepted.
                    request.WorkPermitCompanyUsers.All(c =>
                    {
                        if (string.IsNullOrWhiteSpace(c.CompanyName) && string.IsNullOrWhiteSpace(c.UserEmail) && string.IsNullOrWhiteSpace(c.MobileNumber))
                        {
                            InValidRequest = true;
                        }

                        return !InValidRequest;

                    });


                    if (InValidRequest)
                    {
                        response.Message = "Either Company Name or User Email is required.";
                        return response;

                    }

                    // The rows are built only after every entry has passed the check above.
                    var companyUsers = new List<WorkPermitCompanyUserDBO>();
                    foreach (var user in request.WorkPermitCompanyUsers)
                    {
                        var userDbo = new WorkPermitCompanyUserDBO
                        {
                            WorkPermitId = workPermitId,
                            CompanyName = user.CompanyName,
                            UserEmail = user.UserEmail,
                            CountryCode = user.CountryCode,
                            MobileNumber = user.MobileNumber,
                            OrganisationId = request.OrganisationId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            Status = RecordStatus.Active
                        };
                        companyUsers.Add(userDbo);

                    }
                    await _repo.InsertWorkPermitCompanyUsersBulkAsync(companyUsers, transaction);


                }




                // The after-snapshot comes from request values. TypeOfPermit is re-read on the
                // same connection after the category rows have changed.
                var updateAudit = new AuditLogWorkPermitDto
                {
                    SiteName = _repo.GetSiteNames(existingWorkPermit.OrganisationId, new List<int> { request.SiteId }),
                    Department = _repo.GetDepartmentName(existingWorkPermit.OrganisationId, request.DepartmentId),
                    DepartmentIncharge = request.DepartmentInchargeId == null ? null : new UsersRepo(_conn).GetUserNameById(request.DepartmentInchargeId),
                    TypeOfPermit = _repo.GetCategoryNamesByWorkPermitId(orgId, workPermitId),
                    Contractor = request.Contractor,
                    Shift = newShift?.Name,
                    WorkPermitDateStart = currentWorkPermitStart.ToString(dateFormate),
                    WorkPermitDateEnd = currentWorkPermitEnd.ToString(dateFormate),
                    WorkPermitTimeStart = currentWorkPermitStart.ToString(timeFormat),
                    WorkPermitTimeEnd = currentWorkPermitEnd.ToString(timeFormat),
                    IsManualPtw = request.IsOnline == 0,
                    Description = request.Description,
                    Location = request.Location
                };
                // The before and after snapshots are passed together, so the audit entry can
                // describe the change.
                await LogAuditAsync(workPermitId, AuditLogEntityType.WorkPermit, AuditLogChangeType.Updated, description, updateAudit);




                // There are three cases for reminders. A null config leaves reminders untouched.
                // An empty list deletes both the reminders and their status rows, through calls
                // that take no transaction argument. A non-empty list is handed to
                // UpdateWorkPermitRemindersAsync within the transaction.
                if (request.RemindersConfig != null)
                {
                    if (request.RemindersConfig.Count > 0)
                    {
                        _logger.Info("[WorkPermit] Updating WorkPermit reminders");
                        await UpdateWorkPermitRemindersAsync(request, existingWorkPermit, transaction);
                    }
                    else
                    {
                        _logger.Info("[WorkPermit] No reminders provided. Deleting existing reminders for WorkPermit: {WorkPermitId}", workPermitId);
                        await _repo.DeleteWorkPermitRemindersByWorkPermitId(workPermitId);
                        await _repo.DeleteWorkPermitReminderStatusByWorkPermitId(workPermitId);
                    }

                }
                else
                {
                    _logger.Info("[WorkPermit] No reminder config present in request. Skipping reminder update.");
                }





                // Extensions are replaced wholesale. The existing ones and their approvers are
                // soft-deleted, then the request's extensions are inserted again.
                List<WorkPermitExtensionDBO> extensions = new List<WorkPermitExtensionDBO>();
                List<WorkPermitExtensionApproverDBO> extensionApprovers = new List<WorkPermitExtensionApproverDBO>();

                await _repo.SoftDeleteWorkPermitExtensionsWithApprovers(workPermitId, transaction).ConfigureAwait(false);

                if (request.Extensions != null && request.Extensions.Any())
                {
                    // The permit's status before the extensions are applied is read here, so it
                    // can be compared with the new status further down.
                    var currentStatus = _repo.GetWorkPermitStatusById(existingWorkPermit.WorkPermitStatusId, orgId);
                    foreach (var extRequest in request.Extensions)
                    {
                        // When an extension omits its dates, they default to the permit's new
                        // start and end taken from the request.
                        var currentEndTime = request.StartDate.Value.Date.Add(request.StartTime.Value);
                        var extendedEndTime = request.EndDate.Value.Date.Add(request.EndTime.Value);

                        // Duration is required only when a date is missing. It is stored with the
                        // extension but not used to compute its dates.
                        if (extRequest.StartDate == null || extRequest.EndDate == null)
                        {
                            if (extRequest.Duration == null)
                            {
                                response.Message = "Duration is Required if StartDate/EndDate are missing";
                                response.Status = ResponseStatus.Error;
                                return response;
                            }
                        }

                        var start = extRequest.StartDate ?? currentEndTime;
                        var end = extRequest.EndDate ?? extendedEndTime;






                        var extension = new WorkPermitExtensionDBO
                        {
                            WorkPermitId = workPermitId,
                            StartDate = start,
                            EndDate = end,
                            DurationInHours = extRequest.Duration,
                            HandoverUserId = extRequest.HandoverUserId,
                            JobPerformerName = extRequest.JobPerformerName,
                            ExtensionChecks = extRequest.ExtensionChecks,
                            ExtensionChecksString = extRequest.ExtensionChecks != null
? JToken.FromObject(extRequest.ExtensionChecks).ToString(Newtonsoft.Json.Formatting.None)
: null
,
                            ExtensionStatus = extRequest.ExtensionStatus,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow
                        };

                        // The returned id becomes the foreign key on this extension's approver
                        // rows, so the insert must happen before those rows are built.
                        extension.Id = await _repo.InsertWorkPermitExtension(extension, transaction);
                        extensions.Add(extension);

                        // Approvers must be non-null on every extension, because Select is called
                        // on the list directly.
                        var extensionApproverList = extRequest.Approvers.Select(a => new WorkPermitExtensionApproverDBO
                        {
                            ExtensionId = extension.Id,
                            UserId = a.UserId,
                            MimetoRoleId = a.MimetoRoleId,
                            ApproverLevel = a.ApproverLevel,
                            ApproverLevelString = a.ApproverLevel.ToString(),
                            Sequence = a.Sequence,
                            Status = RecordStatus.Active,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow
                        }).ToList();

                        extensionApprovers.AddRange(extensionApproverList);
                    }

                    // The approvers of all extensions are inserted in one bulk call after the
                    // loop.
                    if (extensionApprovers.Any())
                        await _repo.BulkInsertWorkPermitExtensionApprovers(extensionApprovers, transaction);

                    // The last extension in the request decides the permit's new status. Its end,
                    // split into date and time of day, becomes the permit's end through a call
                    // that takes no transaction argument.
                    var status = request.Extensions.LastOrDefault().ExtensionStatus;
                    var lastExt = extensions.LastOrDefault().EndDate;
                    if (lastExt != null)
                    {
                        var endDateTime = extensions.LastOrDefault().EndDate.Value;
                        var endDate = endDateTime.Date;
                        var endTime = endDateTime.TimeOfDay;
                        await _repo.UpdateWorkPermitEndDateTime(workPermitId, endDate, endTime).ConfigureAwait(false);
                    }

                    await _repo.UpdateWorkPermitStatus(workPermitId, status, transaction).ConfigureAwait(false);



                    // A history entry is written only when the new status differs from the one
                    // read before the loop. Its comment uses the status's PastTenseName.
                    var currentStatu = _repo.GetWorkPermitStatusById(status, orgId);

                    if (status != currentStatus.Id)
                    {
                        var history = new WorkPermitHistoryDBO
                        {
                            EntityId = workPermitId,
                            EntityType = WorkPermitCommentEntityType.WorkPermit,
                            StatusId = currentStatu.Id,
                            Comment = $"Status has been updated to {currentStatu.PastTenseName}",
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow,
                            Status = RecordStatus.Active
                        };
                        history.Id = _repo.InsertWorkPermitHistory(history);
                    }

                    currentStatus = null;
                }


                // Setting transaction to null after the commit stops the catch block from rolling
                // back work that is already committed.
                transaction.Commit();
                transaction = null;


                if (request.CommentRequest != null)
                {
                    // The comment is added after the main commit. If adding it fails, the permit
                    // changes stay saved, but the method returns Error. On success, the comment
                    // result becomes the response Data.
                    var transaction2 = _conn.BeginTransaction();
                    var addCommentResponse = await AddWorkPermitCommentAsync(
                        orgId,
                        workPermitId,
                        request.CommentRequest).ConfigureAwait(false);

                    if (addCommentResponse.Status == ResponseStatus.Error)
                    {
                        response.Message = addCommentResponse.Message;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    transaction2.Commit();

                    response.Data = addCommentResponse.Data;
                    transaction2 = null;

                }



                // Success is set only once every step above has completed.
                response.Status = ResponseStatus.Success;
                response.Message = "WorkPermit updated successfully.";

                existingWorkPermit = null;
                dateFormate = null;
                timeFormat = null;
                existingShift = null;
                newShift = null;
                description = null;
                ids = null;
                existingApproverMap = null;
                checks = null;
                extensions = null;
                extensionApprovers = null;


            }
            catch (Exception ex)
            {
                // Transaction is non-null only between BeginTransaction and Commit, so only
                // uncommitted work is rolled back. The caller receives the exception's message,
                // and the error is logged.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "UpdateWorkPermitAsync");
            }
            finally
            {
                // The finally block runs on every path, including early returns made after the
                // connection was opened.
                _conn.Close();
            }
            return response;
        }
    }
}
