/*
 * Part of the MOC business layer that covers deletion, associated-PSSR lookup, reminder
 * scheduling, audit history and export of MOC requests. The public methods wrap their work in
 * try/catch and start from a Fail BaseResponse. They set Success only after their last step
 * completes, and any exception is logged through LogError. The reminder helpers turn each reminder
 * configuration into one reminder row and one Pending status row per eligible site user, with the
 * trigger time computed from the MOC due date and the organisation's time zone. The export path
 * fills missing filters from the current user's access, adds approver names and pending-with data
 * to each MOC, writes a workbook on the server, uploads it and returns the relative path.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Results;
using System.Web.Security;
using static IncidentReporter.API.Helpers.AttachmentsHelper;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Deep copies a MOC by round-tripping it through Json.NET, so the copy shares no object
        /// references with source. Only members Json.NET serializes are carried over, and a null
        /// source yields null.
        /// </summary>
        private MocDBO CloneMoc(MocDBO source)
        {
            // deep clone via JSON
            var jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(source);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<MocDBO>(jsonData);
        }

        /// <summary>
        /// Records an audit entry for a change made by the current user. When the helper renders a
        /// non-empty comment, that text is also stored as a MOC history row. oldValue and newValue
        /// are passed unchanged to AuditLogHelper.LogAuditAsync.
        /// </summary>
        private async Task LogAuditAsync(
    int entityId,
    AuditLogEntityType entityType,
    AuditLogChangeType changeType,
    object oldValue,
    object newValue)
        {
            int userId = _currentUserDetails.CurentUserId;



            var userRepo = new UsersRepo(_conn);
            // The name is looked up on every call so the audit record carries both the user's id
            // and the user's name.
            var userName = userRepo.GetUserNameById(userId);

            var auditUser = new AuditLogUser(
                userId,
                userName
            );

            var auditHelper = new AuditLogHelper();

            // The record returned here is fed to GenerateAuditComment; an empty or whitespace-only
            // comment means nothing is written to history.
            var auditDto = await auditHelper.LogAuditAsync(
                entityId,
                entityType,
                changeType,
                oldValue,
                newValue,
                auditUser);

            var auditResult = auditHelper.GenerateAuditComment(auditDto);

            if (!string.IsNullOrWhiteSpace(auditResult))
            {
                var auditComment = new MocHistoryDBO
                {
                    EntityId = entityId,
                    Comment = auditResult,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                // Only the Moc entity type maps to a MOC comment; every other audit entity type is
                // stored as MocCategory.
                auditComment.EntityType = entityType == AuditLogEntityType.Moc ? MocCommentEntityType.Moc : MocCommentEntityType.MocCategory;
                _repo.InsertMocHistory(auditComment);

            }
        }
        /// <summary>
        /// Same JSON round-trip clone as CloneMoc, applied to categories.
        /// </summary>
        private MocCategoryDBO CloneMocCategory(MocCategoryDBO source)
        {
            // deep clone via JSON
            var jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(source);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<MocCategoryDBO>(jsonData);
        }

        /// <summary>
        /// Deletes a MOC and its dependents. Active PSSRs linked to the MOC and their child records
        /// are deleted through PssrRepo first. Then the MOC's approvers, checks and the MOC row go
        /// through the SoftDelete calls.
        /// </summary>
        public async Task<BaseResponse> DeleteMocByIdAsync(int orgId, int mocId)
        {
            // Starts as Fail, so any path that does not reach a successful final delete returns
            // Fail. This includes SoftDeleteMocById returning false, which returns Fail with no
            // message.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var pssrRepo = new PssrRepo(_conn);

                // Only PSSRs the repository returns as active for this org and MOC are collected;
                // a null or empty list skips the whole PSSR block.
                var pssrIds =  pssrRepo.GetActivePssrIdsByMocId(orgId, mocId);

                // Delete Associated PSSR
                if (pssrIds != null && pssrIds.Count > 0)
                {
                    // The PSSRs' comments, history attachments, attachments and approvers are
                    // removed before the PSSR rows themselves.
                    pssrRepo.DeletePssrCommentsByPssrIds(pssrIds);
                    pssrRepo.DeletePssrHistoryAttachmentsByPssrIds(pssrIds);
                    pssrRepo.DeletePssrAttachmentsByPssrIds(pssrIds);
                    pssrRepo.DeletePssrApproversByPssrIds(pssrIds);

                    var deletedPssrCount = pssrRepo.DeletePssrByIds(orgId, pssrIds);
                    // If no PSSR row was deleted, the method returns Fail here before approvers,
                    // checks or the MOC are touched. The child-record deletions above have already
                    // run by this point.
                    if (deletedPssrCount <= 0)
                    {
                        response.Status = ResponseStatus.Fail;
                        response.Message = "PSSR not found or could not be deleted.";
                        return response;
                    }
                }

                // Approvers and checks are handled before the MOC row, and their boolean results
                // do not affect the response, which depends only on isDeleted.
                bool approversDeleted = await _repo.SoftDeleteMocApprovers(mocId);

                bool checksDeleted = await _repo.SoftDeleteMocChecks(mocId);

                bool isDeleted = await _repo.SoftDeleteMocById(orgId, mocId);

                if (isDeleted)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Moc Deleted Successfully";
                }
            }
            catch (Exception ex)
            {
                // The caller gets a generic message, and the exception detail goes only to
                // LogError.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes a MOC category in three steps: the MOCs found under it, then the records
        /// SoftDeleteSiteCategoryId targets for this category id, then the category row. Only the
        /// last step's result decides Success. A false result leaves Fail with no message.
        /// </summary>
        public async Task<BaseResponse> DeleteMocCategoryAsync(int orgId, int mocCategoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The ids are fetched first so the MOC soft-delete works on an explicit list;
                // orgId scopes both calls.
                var mocIds = await _repo.GetAllMocByMocCategoryId(orgId, mocCategoryId);

                await _repo.SoftDeleteMocByCategoryId(orgId, mocIds);

                await _repo.SoftDeleteSiteCategoryId(mocCategoryId);

                bool isDeleted = await _repo.SoftDeleteMocCategoryById(orgId, mocCategoryId);
                if (isDeleted)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Moc Category deleted successfully";

                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns the PSSRs linked to one MOC after checking that both the organisation and the
        /// MOC exist. A missing organisation gives a 404. A missing MOC gives Fail with a message
        /// and no status code set. An empty PSSR list still counts as Success.
        /// </summary>
        public async Task<BaseResponse> GetAssociatedPssr(int orgId, int mocId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var MocRequest = await _repo.GetMocRequestById(orgId, mocId);
                if (MocRequest == null)
                {
                    response.Message = "MOC Request not found";
                    return response;
                }


                var pssrList = await _repo.GetMocAssociatedPssrAsync(orgId, mocId);



                response.Status = ResponseStatus.Success;
                // Data is an anonymous object, so the list is serialized under a MocAssociatedPssr
                // property.
                response.Data = new
                {
                    MocAssociatedPssr = pssrList
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // Unlike the delete methods, this returns the raw exception message to the caller.
                response.Message = ex.Message;
                LogError(ex);
            }
            return response;
        }


        /// <summary>
        /// Each reminder configuration yields one reminder row and one Pending status row for every
        /// listed user who belongs to the MOC's site; users outside the site are skipped without
        /// error. request.RemindersConfig must not be null. mocRequest.DueDate must have a value,
        /// because .Value is read for every reminder created.
        /// </summary>
        private async Task CreateMocRemindersAsync(
             CreateMocRequestDTO request,
             CreateMocResponseDTO mocRequest,
             MySqlTransaction transaction)
        {
            var groupedReminders = new List<MocReminderDTO>();
            var reminderDBOList = new List<MocReminderDBO>();
            var reminderStatusList = new List<MocReminderStatusDBO>();

            foreach (var dto in request.RemindersConfig)
            {
                // A configuration with no users produces nothing, not even a GUID.
                if (dto.UserId == null || !dto.UserId.Any())
                    continue;

                // One GUID is created per configuration, so every per-user row built from it
                // carries the same MocUid.
                string reminderUid = Guid.NewGuid().ToString();

                // The site's user ids are queried again for each configuration, and membership is
                // tested with Contains.
                var siteUsers = _repo.GetUserIdsByMocSite(mocRequest.SiteId);
                var finalUsers = new List<int>();

                foreach (var userId in dto.UserId)
                {
                    if (siteUsers.Contains(userId))
                    {

                        // Each user gets a separate reminder row whose UserId list holds only that
                        // user.
                        var reminder = new MocReminderDBO
                        {
                            OrganisationId = mocRequest.OrganisationId,
                            MocId = mocRequest.Id,
                            Days = dto.Days,
                            Hours = dto.Hours,
                            Minutes = dto.Minutes,
                            Notification = dto.Notification,
                            Email = dto.Email,
                            Whatsapp = dto.Whatsapp,
                            ReminderTime = dto.ReminderTime,
                            MocUid = reminderUid,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            Status = true,
                            UserId = new List<int> { userId }
                        };

                        // The returned id links the status row below to this reminder.
                        int reminderId = await _repo.InsertMocReminder(reminder, transaction);

                        DateTime triggerDate = mocRequest.DueDate.Value;
                        // ReminderTime 0 moves the trigger before the due date, and 1 moves it
                        // after; any other value leaves it equal to the due date. Example: due
                        // 10:00 on the 15th with Days 1, Hours 2, Minutes 30 gives 07:30 on the
                        // 14th for 0, and 12:30 on the 16th for 1.
                        if (dto.ReminderTime == 0)
                        {
                            triggerDate = triggerDate.AddDays(-dto.Days).AddHours(-dto.Hours).AddMinutes(-dto.Minutes);
                        }
                        else if (dto.ReminderTime == 1)
                        {
                            triggerDate = triggerDate.AddDays(dto.Days).AddHours(dto.Hours).AddMinutes(dto.Minutes);
                        }

                        //Convert moc trigger time to UTC for storing in DB
                        var orgRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
                        // The shifted date is read as wall-clock time in the organisation's zone
                        // and converted to UTC. For example, 07:30 in a UTC+5:30 zone is stored as
                        // 02:00. FindSystemTimeZoneById throws if the stored id is not a known
                        // system zone, and the method then ends with that exception.
                        var tzid = orgRepo.GetTimeZoneByOrgId(mocRequest.OrganisationId);
                        TimeZoneInfo usersTimeZone = TimeZoneInfo.FindSystemTimeZoneById(tzid);
                        triggerDate = TimeZoneInfo.ConvertTimeToUtc(triggerDate, usersTimeZone);

                        // The status starts as Pending and holds the UTC trigger time in
                        // ReminderTriggerDate; TriggeredOn is set to the creation time, not the
                        // trigger time.
                        var reminderStatus = new MocReminderStatusDBO
                        {
                            OrganisationId = mocRequest.OrganisationId,
                            ReminderId = reminderId,
                            MocId = mocRequest.Id,
                            UserId = userId,
                            ReminderStatus = (int)ReminderStatus.Pending,
                            TriggeredOn = DateTime.UtcNow,
                            ReminderTriggerDate = triggerDate,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = null
                        };

                        await _repo.InsertMocReminderStatus(reminderStatus);
                        finalUsers.Add(userId);
                    }
                }

                if (finalUsers.Any())
                {
                    groupedReminders.Add(new MocReminderDTO
                    {
                        UserId = finalUsers,
                        Days = dto.Days,
                        Hours = dto.Hours,
                        Minutes = dto.Minutes,
                        Notification = dto.Notification,
                        Email = dto.Email,
                        Whatsapp = dto.Whatsapp,
                        ReminderTime = dto.ReminderTime,
                        MocUid = reminderUid,
                    });
                }
            }
        }

        /// <summary>
        /// Replaces a MOC's reminders: all existing reminder and status rows for the MOC are
        /// deleted, then rows are rebuilt from request.RemindersConfig using the same rules as
        /// creation. An empty configuration therefore leaves the MOC with no reminders. moc.DueDate
        /// must be set, because it is read before the loop even when nothing is created.
        /// </summary>
        private async Task UpdateMocRemindersAsync(UpdateMocRequestDTO request, MocDBO moc, MySqlTransaction transaction)
        {
            // Both reminders and their statuses are cleared by MOC id before any insert, so a
            // re-save does not keep earlier trigger rows.
            await _repo.DeleteMocRemindersByMocId(moc.Id);
            await _repo.DeleteMocReminderStatusByMocId(moc.Id);

            var groupedReminders = new List<MocReminderDTO>();
            var reminderDBOList = new List<MocReminderDBO>();
            var reminderStatusList = new List<MocReminderStatusDBO>();

            // Store the original due date
            DateTime originalDueDateUtc = moc.DueDate.Value;

            foreach (var dto in request.RemindersConfig)
            {
                if (dto.UserId == null || !dto.UserId.Any())
                    continue;

                string reminderUid = Guid.NewGuid().ToString();

                // Site membership is checked against request.SiteId, the site being saved, rather
                // than a site read from moc.
                var siteUsers = _repo.GetUserIdsByMocSite(request.SiteId);
                var finalUsers = new List<int>();

                foreach (var userId in dto.UserId)
                {
                    if (siteUsers.Contains(userId))
                    {
                        // Unlike creation, these rows also get ModifiedBy and ModifiedOn set to
                        // the current user and time.
                        var reminder = new MocReminderDBO
                        {
                            OrganisationId = moc.OrganisationId,
                            MocId = moc.Id,
                            Days = dto.Days,
                            Hours = dto.Hours,
                            Minutes = dto.Minutes,
                            Notification = dto.Notification,
                            Email = dto.Email,
                            Whatsapp = dto.Whatsapp,
                            ReminderTime = dto.ReminderTime,
                            MocUid = reminderUid,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            Status = true,
                            UserId = new List<int> { userId }
                        };

                        int reminderId = await _repo.InsertMocReminder(reminder, transaction);

                        // Calculate trigger date in org's timezone
                        DateTime triggerDate = originalDueDateUtc;
                        // Same offset rule as creation: 0 subtracts the days, hours and minutes
                        // from the due date, 1 adds them, and any other value keeps the due date.
                        if (dto.ReminderTime == 0)
                        {
                            triggerDate = triggerDate.AddDays(-dto.Days).AddHours(-dto.Hours).AddMinutes(-dto.Minutes);
                        }
                        else if (dto.ReminderTime == 1)
                        {
                            triggerDate = triggerDate.AddDays(dto.Days).AddHours(dto.Hours).AddMinutes(dto.Minutes);
                        }

                        // The time zone is looked up again for each user, and the shifted due date
                        // is treated as org-local time and converted to UTC.
                        var orgRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
                        var tzid = orgRepo.GetTimeZoneByOrgId(moc.OrganisationId);
                        TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(tzid);
                        triggerDate = TimeZoneInfo.ConvertTimeToUtc(triggerDate, orgTimeZone);

                        var reminderStatus = new MocReminderStatusDBO
                        {
                            OrganisationId = moc.OrganisationId,
                            ReminderId = reminderId,
                            MocId = moc.Id,
                            UserId = userId,
                            ReminderStatus = (int)ReminderStatus.Pending,
                            TriggeredOn = DateTime.UtcNow,
                            ReminderTriggerDate = triggerDate,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow

                        };

                        await _repo.InsertMocReminderStatus(reminderStatus);
                        finalUsers.Add(userId);
                    }
                }

                if (finalUsers.Any())
                {
                    groupedReminders.Add(new MocReminderDTO
                    {
                        UserId = finalUsers,
                        Days = dto.Days,
                        Hours = dto.Hours,
                        Minutes = dto.Minutes,
                        Notification = dto.Notification,
                        Email = dto.Email,
                        Whatsapp = dto.Whatsapp,
                        ReminderTime = dto.ReminderTime,
                        MocUid = reminderUid,
                    });
                }
            }
            // Logged only after every configuration has been processed; an exception earlier skips
            // it.
            LogInfo("[MOC] Updated moc reminders successfully.");
        }


        /// <summary>
        /// Builds and uploads a workbook of MOC requests for one organisation. Missing site and
        /// type filters are filled from the current user's access, which changes the caller's
        /// filters object. Each MOC gets approver names, an org-local CreatedOn and pending-with
        /// data before it becomes a table row. The response carries the relative path used for the
        /// upload.
        /// </summary>
        public async Task<BaseResponse> ExportMocRequests(int orgId, MocExportFilter filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }




                if (
             filters.SiteIds == null ||
             !filters.SiteIds.Any())
                {
                    // With no sites requested, the export is limited to the sites the current user
                    // can access.
                    filters.SiteIds = new IncidentsRepo(_conn)
                        .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }


                if (filters.MocTypeId == null || !filters.MocTypeId.Any())
                {
                    var mimetoRepo = new TaltetorRepo(_conn);
                    // Type filtering uses the module id looked up by the name "MOC". If that
                    // lookup returns 0 or less, MocTypeId stays null or empty.
                    int moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("MOC");

                    if (moduleId > 0)
                    {
                        var usersRepo = new UsersRepo(_conn);
                        var accessibleTypes = usersRepo
                            .ResolveAccessibleModuleTypeIds(
                                _currentUserDetails.CurentUserId,
                                orgId,
                                moduleId);

                        filters.MocTypeId = accessibleTypes;
                    }
                }
                // A null or empty result ends the export with a 404, and no file is written.
                var mocRequestsList = await _repo.GetMocRequestsPagedAsync(orgId, filters);

                var result = mocRequestsList;
                if (result == null || result.MocRequestList == null || !result.MocRequestList.Any())
                {
                    response.Message = "MOC Request not found";
                    response.HttpStatusCode = 404;
                    return response;
                }


                // Get all MOC IDs
                var mocIds = result.MocRequestList.Select(m => m.Id).ToList();

                // Approvers for all MOCs are fetched in one call, then grouped by MocId so each
                // MOC can find its approver ids without scanning the whole list.
                var approvers = _repo.GetApproversByMocId(mocIds);
                // Make a Dictionary of moc id and list of approvers to speed approvers back to each moc objet.

                var mocAppprovers = approvers
                    .GroupBy(a => a.MocId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(a => a.UserId).ToList()
                    );

                // Get unique approver IDs
                var unique = approvers
                 .Select(a => a.UserId)
                 .Distinct()
                 .ToList();


                // Initialize with empty dictionary
                Dictionary<int, string> userIdToNameMap = new Dictionary<int, string>();

                // Only if there are actually any approver IDs
                if (unique != null && unique.Any())
                {
                    var userRepo = new UsersRepo(_conn);
                    // Names are fetched once for the distinct approver ids rather than once per
                    // MOC.
                    var allApproverNames = userRepo.GetUserNamesWithIds(unique);

                    userIdToNameMap = allApproverNames
                        .ToDictionary(x => x.Key, x => x.Value);
                }

                // Fill each MOC with list of approver names
                foreach (var moc in result.MocRequestList)
                {
                    // Every MOC gets a list, which stays empty when it has no approvers.
                    moc.ApproverNamesList = new List<string>();

                    if (mocAppprovers.ContainsKey(moc.Id))
                    {
                        // Approver ids with no resolved name are dropped rather than added as
                        // blank entries, and the order follows the approver rows.
                        moc.ApproverNamesList = mocAppprovers[moc.Id]
                            .Where(userIdToNameMap.ContainsKey)
                            .Select(userId => userIdToNameMap[userId])
                            .ToList();
                    }
                }

                // ===== CSV Export Logic ===== //
                // Get folder path from config
                var folderPath = System.Configuration.ConfigurationManager.AppSettings["MOC_EXPORT_FOLDER"];
                // Both values come from AppSettings: the folder becomes the relative storage
                // location, and the date format shapes the file name.
                var dateFormatForFileName = System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

                // The org time zone is read once and reused for the file name and for every
                // CreatedOn conversion.
                string orgTimeZoneForExportedFiles = orgRepo.GetTimeZoneByOrgId(orgId);
                var currentLocalTimeForExportedFiles = TimeConverter.LocalTime(DateTime.UtcNow, orgTimeZoneForExportedFiles);
                // The name is a fixed prefix plus the current org-local time formatted with the
                // configured date format.
                string fileName = $"{"TELMEVO_MOC_"}{currentLocalTimeForExportedFiles.ToString(dateFormatForFileName)}";
                // Construct relative path
                string relativePath = Path.Combine(folderPath, $"{fileName}{".csv"}");
                // Map to server path
                string filePath = System.Web.HttpContext.Current.Server.MapPath("~/" + relativePath);
                // Ensure the directory exists
                string directoryPath = Path.GetDirectoryName(filePath);

                // The server folder is created on first use so the write below does not fail on a
                // missing directory.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                foreach (var item in result.MocRequestList)
                {
                    // CreatedOn is converted in place, so the table built below shows org-local
                    // times; this has to happen before the table is created.
                    item.CreatedOn = TimeConverter.LocalTime(item.CreatedOn, orgTimeZoneForExportedFiles);
                }

                // Only ShowPendingWithMe and UserId are carried into the filter passed to
                // GetAllMocPendingWithList.
                var updatedFilter = new MocFilterDTO()
                {
                    ShowPendingWithMe = filters.ShowPendingWithMe,
                    UserId = filters.UserId,
                };

                // The list returned here replaces result.MocRequestList and is the list the table
                // is built from.
                result.MocRequestList = await GetAllMocPendingWithList(result.MocRequestList, orgId, updatedFilter);

               

                var orgPrefs = await new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                int mocModuleIdForExports = new TaltetorRepo(_conn)
                        .GetMimetoModuleIdByModuleName("MOC");

                // An organisation preference for the MOC module decides whether all columns are
                // exported or only the columns selected through filters.
                bool exportAllColumnsByDefault =
                    Utils.GetExportAllColumnsByDefaultFlag(orgPrefs, mocModuleIdForExports);

                DataTable csvTable;
                if (exportAllColumnsByDefault)
                {
                    csvTable = ConvertMocsToDataTable(result.MocRequestList);
                }
                else
                {
                    csvTable = ConvertMocsToDataTableWithCustomColumns(result.MocRequestList, filters);
                }


                // Write CSV
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, csvTable),
                        new Dictionary<string, DataTable>(), filePath);


                // Upload file
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                // This is reached only after the workbook has been written to filePath as a single
                // sheet named fileName and uploaded under relativePath; a failure in either step
                // goes to the catch instead.
                response.Status = ResponseStatus.Success;
                // The caller receives relativePath, the upload location, rather than the mapped
                // server path.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };

            }
            catch (Exception ex)
            {
                LogError(ex);
                response.Status = ResponseStatus.Error;
                // As in GetAssociatedPssr, the raw exception message is returned to the caller.
                response.Message = ex.Message;
            }
            return response;
        }

    }
}
