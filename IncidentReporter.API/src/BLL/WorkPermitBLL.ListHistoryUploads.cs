/*
 * Lists, deletes and attaches files to work permits, and also pages their history. The listing
 * reads access data (sites, permit types, roles) to fill the filter, asks the repository for a
 * page, then adds "pending with" names and category names to each row. Upload methods check every
 * incoming file against the organisation's size settings before any file is written. History
 * paging merges repository rows with audit comments and then cuts the page from the merged list.
 * All methods share the injected connection, repository and current-user details; only the listing
 * opens and closes the connection itself.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data is a WorkPermitListResponseDTO. The caller's filter
        /// object is changed in place: sites, types, access level and user id are filled in before
        /// it reaches the repository.
        /// </summary>
        public async Task<BaseResponse> GetAllWorkPermitsAsync(int orgId, WorkPermitFilterDTO filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The flag makes the finally block close the connection only if Open succeeded. This
            // includes the early return for a null filter, which happens after the connection is
            // opened.
            bool opened = false;
            try
            {
                _conn.Open();
                opened = true;

                if (filters == null)
                {
                    response.Message = "Filters are Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // With no sites given, the query is limited to the sites the current user can
                // reach in this organisation rather than left unrestricted.
                if (filters.SiteIds == null || !filters.SiteIds.Any())
                    filters.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // An empty type filter is filled with the permit types the user's MIMETO module
                // grants. If no "Work Permit" module is found, the filter stays empty.
                if (filters.WorkPermitTypeId == null || !filters.WorkPermitTypeId.Any())
                {
                    int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit");
                    if (moduleId > 0)
                    {
                        var accessibleTypeIds = new UsersRepo(_conn).ResolveAccessibleModuleTypeIds(
                            _currentUserDetails.CurentUserId, orgId, moduleId);
                        filters.WorkPermitTypeId = accessibleTypeIds;
                    }
                }

                var activeRoles = new TaltetorRepo(_conn)
                    .GetUserRoleByUserId(_currentUserDetails.CurentUserId, orgId);
                // A null role list, null entries and roles without an MimetoRoleId are all dropped,
                // so a user with no roles is never treated as privileged.
                var roleIds = activeRoles?
                    .Where(x => x != null && x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList() ?? new List<int>();

                // The privilege lookup runs only when at least one role id survived the filtering.
                // An empty list goes straight to false.
                bool isPrivileged = roleIds.Any()
                    ? await IsWorkPermitUserPrivilegedAsync(orgId, roleIds).ConfigureAwait(false)
                    : false;

                // The repository uses this level to choose between every permit and only the
                // current user's permits. Any non-privileged user, including one with no roles,
                // gets OwnOnly.
                filters.SeeAllWorkPermits = isPrivileged
                    ? WorkPermitAccessLevel.All
                    : WorkPermitAccessLevel.OwnOnly;

                filters.CurrentUserId = _currentUserDetails.CurentUserId;
                var repoResult = await _repo.GetAllWorkPermitsAsync(orgId, filters);
                var workPermitList = repoResult.WorkPermitList;
                var workPermitIds = workPermitList.Select(x => x.Id).ToList();
                var jobCategoriesByWpId = _repo.GetJobCategoriesByWorkPermitIds(workPermitIds);

                // An empty page returns Success with TotalRecords forced to 0 instead of the
                // repository's count. It also skips the pending-with lookup, which needs permit
                // ids.
                if (!workPermitIds.Any())
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new WorkPermitListResponseDTO
                    {
                        WorkPermitList = new List<WorkPermitResponseDTO>(),
                        TotalRecords = 0
                    };
                    return response;
                }
                // This must run before the finally block closes the connection, because the name
                // lookups inside build repositories on the same connection.
                workPermitList = GetWorkPermitPendingWithList(workPermitList, orgId);



                foreach (var wp in workPermitList)
                {
                    // Permits with no category entry keep whatever CategoryNames the repository
                    // gave them. For a matched permit, ["Electrical", "Height"] becomes
                    // "Electrical, Height".
                    if (jobCategoriesByWpId.ContainsKey(wp.Id))
                    {
                        wp.CategoryNames = jobCategoriesByWpId[wp.Id];
                        wp.CategoryNameString = string.Join(", ", wp.CategoryNames);
                    }
                }
                response.Status = ResponseStatus.Success;
                response.Data = new WorkPermitListResponseDTO
                {
                    WorkPermitList = workPermitList,
                    TotalRecords = repoResult.TotalRecords
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged and its message is returned with Error status. The
                // finally block still closes the connection if it was opened.
                LogError(ex, null, nameof(GetAllWorkPermitsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }
            finally
            {
                if (opened) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Sets PendingWith on each permit from one batched approver query for all the given ids.
        /// The list is changed in place and returned. A null or empty list comes back unchanged
        /// without a query.
        /// </summary>
        public List<WorkPermitResponseDTO> GetWorkPermitPendingWithList(List<WorkPermitResponseDTO> workPermits, int orgId)
        {
 
            if (workPermits == null || !workPermits.Any())
                return workPermits;

            var workPermitIds = workPermits.Select(x => x.Id).ToList();

            var allApprovers = _repo.GetApproversByWorkPermitIds(workPermitIds, orgId);

            foreach (var workPermit in workPermits)
            {
                var pendingWith = new List<string>();

                // Permits in the NA or Cancel state are shown as pending with their initiator.
                // They skip all approver checks.
                if (workPermit.WorkPermitStatusPosition == (int)WorkPermitStatusEnum.NA
                    || workPermit.WorkPermitStatusPosition == (int)WorkPermitStatusEnum.Cancel)
                {
                    workPermit.PendingWith = workPermit.InitiatedByName;
                    continue;
                }

                var approversForThisPermit = allApprovers
                    .Where(x => x.WorkPermitId == workPermit.Id)
                    .ToList();

                // Every active, unapproved LevelOne approver is listed at once, so several people
                // or roles can share the step. A positive UserId wins over a role: the user's
                // display name is used and the role is ignored.
                var level0Pending = approversForThisPermit
                    .Where(x => x.ApproverLevel == ApproverLevel.LevelOne
                             && !x.IsApproved
                             && x.Status == RecordStatus.Active)
                    .ToList();

                if (level0Pending.Any())
                {
                    foreach (var approver in level0Pending)
                    {
                        if (approver.UserId > 0)
                        {
                            // Each name is looked up with its own query. An approver with neither
                            // a user nor a role adds nothing.
                            var approverName = new UsersRepo(_conn).GetUserDisplayName(approver.UserId);
                            pendingWith.Add(approverName);
                        }
                        else if (approver.MimetoRoleId.HasValue)
                        {
                            var roleName = new TaltetorRepo(_conn).GetMimetoRoleNameById(approver.MimetoRoleId.Value);
                            pendingWith.Add(roleName);
                        }
                    }
                }
                else
                {
                    // LevelTwo approvers are considered only when no LevelOne approval is
                    // outstanding. Only the single next one is reported.
                    var level1Pending = approversForThisPermit
                        .Where(x => x.ApproverLevel == ApproverLevel.LevelTwo
                                 && x.Status == RecordStatus.Active)
                        .ToList();

                    // The lowest unapproved Sequence wins. If sequence 1 is approved and 2 and 3
                    // are not, only approver 2 is named; if all are approved, nothing is added.
                    var nextPending = level1Pending
                        .Where(x => !x.IsApproved)
                        .OrderBy(x => x.Sequence)
                        .FirstOrDefault();

                    if (nextPending != null)
                    {
                        if (nextPending.UserId > 0)
                        {
                            var approverName = new UsersRepo(_conn).GetUserDisplayName(nextPending.UserId);
                            pendingWith.Add(approverName);
                        }
                        else if (nextPending.MimetoRoleId.HasValue)
                        {
                            var roleName = new TaltetorRepo(_conn).GetMimetoRoleNameById(nextPending.MimetoRoleId.Value);
                            pendingWith.Add(roleName);
                        }
                    }
                }

                // Draft permits and permits with no outstanding approver keep the PendingWith
                // value they already had. Several level-one names are joined as "A, B".
                if (pendingWith.Any() && workPermit.WorkPermitStatusPosition != (int)WorkPermitStatusEnum.Draft)
                    workPermit.PendingWith = string.Join(", ", pendingWith);
            }

            return workPermits;
        }

        /// <summary>
        /// Checks that the permit exists within the organisation. It then soft-deletes its
        /// approvers and its checks, and finally the permit itself, in that order.
        /// </summary>
        public async Task<BaseResponse> DeleteWorkPermitByIdAsync(int orgId, int workPermitId)
        {
            var response =new  BaseResponse(ResponseStatus.Fail);

            try
            {
                var wp = await _repo.GetWorkPermitById(orgId, workPermitId).ConfigureAwait(false);
                if (wp == null)
                {
                    response.Message = "Work Permit not Found";
                    response.HttpStatusCode = 404;
                    return response;
                }

                await _repo.SoftDeleteWorkPermitApprovers(workPermitId);
                await _repo.SoftDeleteWorkPermitChecks(workPermitId);

                // If the permit's soft delete reports false, the response stays Fail with no
                // message, even though approvers and checks were already marked deleted.
                bool deleteFlag =  await _repo.SoftDeleteWorkPermitById(orgId, workPermitId);

                if (deleteFlag)
                {
                    response.Status =ResponseStatus.Success;
                    response.Message = "WorkPermit Deleted Successfully";
                }
            }
            catch (Exception ex)
            {
                response.Status =ResponseStatus.Error;
                response.Message = ex.Message;

                LogError(ex, null, nameof(DeleteWorkPermitByIdAsync));
            }

            return response;
        }

        /// <summary>
        /// Writes the request's multipart files and base64 files to the organisation's work-permit
        /// folder. It returns their descriptors without saving any database rows.
        /// </summary>
        public async Task<BaseResponse> UploadFiles(int orgId, System.Web.HttpRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var settingsRepo = new OrganisationRepo(_conn);
                // Size limits come from the settings of the current user's organisation, while the
                // target folder below is built from the orgId argument.
                var settings = await settingsRepo.GetOrganisationSettings(_currentUserDetails.OrgId);

                // The whole batch is checked first. One unreadable file, a file with no recognised
                // type, or one over its type's limit rejects the upload before anything is
                // written.
                for (int i = 0; i < System.Web.HttpContext.Current.Request.Files.Count; ++i)
                {
                    var attachment = IncidentReporter.API.Helpers.AttachmentsHelper.ConvertToAttachment(System.Web.HttpContext.Current.Request.Files[i]);
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    if (!IncidentReporter.API.Helpers.AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, settings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }
                }

                // The base64 files of the form are written too, so they take the same checks.
                var base64Error = IncidentReporter.API.Helpers.AttachmentsHelper.ValidateBase64Files(request, settings);
                if (base64Error != null)
                {
                    response.Message = base64Error;
                    return response;
                }

                // The configured folder is a format string whose first placeholder takes the
                // organisation id. This gives each organisation its own subfolder.
                var relativeWorkPermitBase = string.Format(
                    System.Configuration.ConfigurationManager.AppSettings["WORK_PERMIT_ATTACHMENTS_FOLDER"],
                    orgId);

                // MapPath turns the "~/"-rooted relative folder into a disk path under the
                // application root. Path.Combine with one argument returns it as is.
                var absoluteWorkPermitBase = System.IO.Path.Combine(
                    System.Web.HttpContext.Current.Server.MapPath("~/" + relativeWorkPermitBase));

                // Creates the folder and any missing parents. An existing folder is left alone.
                System.IO.Directory.CreateDirectory(absoluteWorkPermitBase);

                var attachments = new List<object>();

                // Both helpers add to the same list, multipart files first and base64 files after.
                // The response lists them in that order.
                IncidentReporter.API.Helpers.AttachmentsHelper.ProcessUploadedFiles(
                    request,
                    absoluteWorkPermitBase,
                    relativeWorkPermitBase,
                    attachments);

                IncidentReporter.API.Helpers.AttachmentsHelper.ProcessBase64Files(
                    request,
                    absoluteWorkPermitBase,
                    relativeWorkPermitBase,
                    attachments);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Message = "Files uploaded successfully",
                    Attachments = attachments
                };
            }
            catch (Exception ex)
            {
                // The status stays Fail rather than Error here. Callers see the exception message
                // with a Fail status.
                response.Message = ex.Message;
                LogError(ex, null, nameof(UploadFiles));
            }
            return response;
        }

        /// <summary>
        /// Saves uploaded files against an existing history entry of a permit. It records one
        /// attachment row per file and returns the saved relative paths. The organisation, the
        /// permit and the history-to-permit link are each checked in turn, and each returns 404 on
        /// failure.
        /// </summary>
        public async Task<BaseResponse> UploadWorkPermitHistoryAttachments(int orgId, int workPermitId, int workPermitHistoryId)
        {

            var response = new BaseResponse(ResponseStatus.Fail);
            var attachments = new List<Helpers.Attachment>();
            Helpers.Attachment attachment = null;
            var FilePaths = new List<string>();

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var wp = await _repo.GetWorkPermitById(orgId, workPermitId).ConfigureAwait(false);
                if (wp == null)
                {
                    response.Message = "Work Permit not Found";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                if (!_repo.WorkPermitHistoryExists(workPermitHistoryId, workPermitId))
                {
                    response.Message = "Comment Not Found";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                OrganisationSettings settings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);
                // Every file is converted and validated before any is saved. So a bad or oversized
                // file anywhere in the batch means nothing is written to disk.
                for (int i = 0 ; i < System.Web.HttpContext.Current.Request.Files.Count; ++i)
                {
                    attachment = IncidentReporter.API.Helpers.AttachmentsHelper.ConvertToAttachment(System.Web.HttpContext.Current.Request.Files[i]);
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    if (!IncidentReporter.API.Helpers.AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, settings))
                    {
                        response.Message = $"File size exceeds the allowed limit";
                        return response;
                    }

                    attachments.Add(attachment);
                }

                var workPermitHistoryAttachments = new List<WorkPermitHistoryAttachmentDBO>();
                if (attachments.Count > 0)
                {
                    var path = System.Configuration.ConfigurationManager.AppSettings["WORK_PERMIT_HISTORY_ATTACHMENTS_FOLDER"];
                    for (var i = 0; i < attachments.Count; i++)
                    {
                        // Each file is saved under the history attachments folder for this
                        // organisation. The returned relative path goes into both the database row
                        // and the response.
                        attachments[i].RelativePath = IncidentReporter.API.Helpers.AttachmentsHelper.SaveAttachment(attachments[i], path, orgId);
                        // A blank path stops the loop with Fail. Files already saved in earlier
                        // passes stay on disk, but no rows are inserted, because the insert
                        // happens after the loop.
                        if (string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }

                        workPermitHistoryAttachments.Add(new WorkPermitHistoryAttachmentDBO
                        {
                            AttachmentTypeName = attachments[i].AttachmentType.ToString(),
                            Path = attachments[i].RelativePath,
                            EntityType = IncidentReporter.DAL.Models.EntityType.WorkPermitHistory,
                            EntityId = Convert.ToInt32(workPermitHistoryId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = attachments[i].FileName,
                        });
                        FilePaths.Add(attachments[i].RelativePath);
                    }
                }
                // Runs even when the request had no files, with an empty list. The response is
                // then Success with an empty FilePaths.
                _repo.InsertWorkPermitHistoryAttachments(workPermitHistoryAttachments);

                response.Status = ResponseStatus.Success;
                response.Data = new { FilePaths = FilePaths };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(UploadWorkPermitHistoryAttachments));
            }

            return response;
        }

        /// <summary>
        /// Returns one page of history for a work permit or a work-permit category, mixed with that
        /// entity's audit comments. For any other type, no existence check is made before reading.
        /// </summary>
        public async Task<BaseResponse> GetWorkPermitHistory(int orgId, int entityId, WorkPermitHistoryFilterDTO filter, WorkPermitCommentEntityType type)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            int recordCount = 0;
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                if (type == WorkPermitCommentEntityType.WorkPermit)
                {
                    var wp = await _repo.GetWorkPermitById(orgId, entityId).ConfigureAwait(false);
                    if (wp == null)
                    {
                        response.Message = "Work Permit Not Found";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }
                else if (type == WorkPermitCommentEntityType.WorkPermitCategory)
                {
                    var workPermitCategoryDBO = await _repo.GetWorkPermitCategoryById(orgId, entityId);
                    if (workPermitCategoryDBO == null)
                    {
                        response.Message = "WorkPermit Category Not Found";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }


                // The page size is capped by MAX_PAGE_LIMIT. PageNumber is then reused as a row
                // offset: page 3 with limit 20 becomes offset 40, and the repository is asked for
                // the first 60 rows.
                var maxPageLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                // The history rows up to the end of the page are read, so the page can be cut from
                // them merged with the audit comments.
                var workPermitHistoryDetails = _repo.GetWorkPermitHistoryByEntityIdAndType(new WorkPermitHistoryFilterDTO { PageLimit = filter.PageNumber + filter.PageLimit }, entityId, type, out recordCount);

                AuditLogBLL workPermitHistory = new AuditLogBLL(_connectionString, _currentUserDetails);
                // Audit comments are fetched in full, not paged. They are mapped into the history
                // row shape so both sources can be sorted together; the permit id and entity id
                // are both set to the requested entity.
                var entityComments = await workPermitHistory.GetEntityComments(orgId, null, entityId, type.ToString());
                var merged = entityComments.Select(c => new WorkPermitHistoryDBO
                {
                    Id = c.Id,
                    WorkPermitId = entityId,
                    EntityId = entityId,
                    EntityType = type,
                    Comments = c.Comments,
                    Comment = c.Comments,
                    CreatedOn = c.CreatedOn,
                    CreatedBy = c.CreatedBy,
                    CreatedByName = c.CommentedByName,
                    ModifiedByName = c.CommentedByName,
                    CreatedByPicture = c.CreatedByPicture,
                    Status =(RecordStatus) c.Status,
                    ModifiedOn = c.CreatedOn,
                    ModifiedBy = c.CreatedBy
                }).ToList();
                // A null repository result is treated as no rows, so the merge below still returns
                // the audit comments.
                if (workPermitHistoryDetails == null)
                {
                    workPermitHistoryDetails = new List<WorkPermitHistoryDBO>();
                }
                // Audit comments are merged with the history rows, re-sorted by CreatedOn, newest
                // first, and the requested page is taken from the merged list. Repository rows and
                // audit comments therefore interleave by time no matter which source they came from.
                workPermitHistoryDetails = workPermitHistoryDetails
                .Concat(merged)
                .OrderByDescending(x => x.CreatedOn)
                .Skip(filter.PageNumber)
                .Take(filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue)
                .ToList();
                // The count is the repository's total plus every audit comment.
                recordCount += merged.Count;

                // Attachments are fetched for every merged row at once on the shared repository.
                // Rows taken from audit comments are not looked up and get an empty list.
                await Task.WhenAll(workPermitHistoryDetails.Select(async history =>
                {
                    // Audit rows are recognised by reference, since the merged list holds the very
                    // objects that were concatenated. Only repository rows trigger an attachment
                    // query, using their history Id.
                    var attachments = merged.Any(m => ReferenceEquals(m, history))
                        ? null
                        : await _repo.GetWorkPermitHistoryAttachments(history.Id, DAL.Models.EntityType.WorkPermitHistory);
                    // A null from the repository also becomes an empty list, so every returned row
                    // has a non-null Attachments.
                    history.Attachments = attachments ?? new List<WorkPermitHistoryAttachmentDBO>();
                }));

                response.Status = ResponseStatus.Success;
                // RecordCount is the combined total across both sources, not the size of this
                // page. This lets callers work out the page count.
                response.Data = new
                {
                    WorkPermitId = entityId,
                    WorkPermitComments = new
                    {
                        RecordCount = recordCount,
                        WorkPermitComments = workPermitHistoryDetails
                    }
                };
            }
            catch (Exception ex)
            {
                // Errors are logged and returned with Error status and the exception message.
                // Nothing here opens the connection, so there is nothing to close.
                LogError(ex, null, nameof(GetWorkPermitHistory));
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }

}
