/*
 * Runs the level-two approval step of a work permit and its notifications, and exports filtered
 * work permits to a CSV file. After an approver acts, ProcessWorkPermitNextApproversAsync records
 * the approval and tells the creator. It then invites the next sequence's approvers through
 * SendNotificationToNextL2Approvers and picks Approve or PartiallyApprove from how many level-two
 * approvers have approved. Both notification methods build a named Event from permit and
 * organisation data and push it to the NSQ topic named in app settings. ExportWorkPermits widens
 * and scopes the caller's filter, loads every matching permit, adds categories and pending-with
 * data, writes the CSV locally, uploads it and returns its relative path, while two DataTable
 * builders turn permit lists into fixed or caller-chosen columns.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using ResponseStatus = IncidentReporter.API.Models.ResponseStatus;
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Utils = IncidentReporter.API.Helpers.Utils;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        #region Notification methods

        /// <summary>
        /// Sends notification to the approvers of the given sequence
        /// </summary>
        /// <param name="userIds">List of user IDs who are assigned as approvers</param>
        /// <param name="workPermitId">Work Permit ID</param>
        /// <param name="orgId">Organisation ID</param>
        public async Task SendWorkPermitApprovalInvitationNotificationAsync(List<int> userIds, int workPermitId,
            int orgId, int sequence)
        {
            // The user IDs travel as one JSON array string inside the event, so a list of 12 and
            // 15 becomes the text [12,15].
            string notifiedUserIdsJson = JsonConvert.SerializeObject(userIds);

            var workPermitDetails = await _repo.GetWorkPermitById(orgId, workPermitId);

            var organisation = await new OrganisationRepo(_conn)
                .GetOrgById(orgId);

            // Fallback label, kept when no mapping comes back or the mapping has no entry for this
            // sequence.
            string nextStatusName = "Approval";

            Dictionary<int, string> statusMapping = await GetWorkPermitStatusSequenceMappingAsync(orgId)
                .ConfigureAwait(false);

            if (statusMapping != null)
            {
                // The sequence number is the key: with a mapping of 1 to Review and 2 to Sign-off,
                // sequence 2 gives Sign-off, while sequence 3 keeps Approval.
                nextStatusName = statusMapping.ContainsKey(sequence) ?
                    statusMapping[sequence] :
                    nextStatusName;
            }

            Event @event = new Event("WORK_PERMIT_APPROVAL_INVITATION_NOTIFICATION");
            // Each Add puts one named field in the payload; the permit id is passed as a string,
            // while OrgId is passed as the int itself.
            @event.Add("UserIds", notifiedUserIdsJson);
            @event.Add("WorkPermitId", workPermitDetails.Id.ToString());
            @event.Add("WorkPermitUid", workPermitDetails.Uid);
            @event.Add("SiteName", workPermitDetails.SiteName);
            @event.Add("NextStatusName", nextStatusName);
            @event.Add("InitiatorName", workPermitDetails.InitiatedByName);
            @event.Add("OrganisationName", organisation.OrganisationName);
            @event.Add("OrgId", orgId);

            LogInfo($"Pushing WorkPermit Approval Invitation Notification Event to NSQ",
                callerName: nameof(SendWorkPermitApprovalInvitationNotificationAsync));
            // Logs the whole event as a structured object before it is queued, so the exact
            // payload sent can be traced.
            LogInfo($"NotificationObject: {{@Object}}", @event,
                callerName: nameof(SendWorkPermitApprovalInvitationNotificationAsync));
            // Published to the topic named in app settings. A missing
            // setting passes null as the topic.
            NsqHelper.AddToNSQ(@event,
                ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Sends notification when a work permit is approved - informs creator
        /// </summary>
        /// <param name="approverId">ID of the approver who approved the permit</param>
        /// <param name="workPermitId">Work Permit ID</param>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="approvedOn">Approval date/time</param>
        public async Task SendWorkPermitApprovedInformToCreatorNotificationAsync(int approverId, int workPermitId,
            int orgId, DateTime approvedOn, WorkPermitStatusDBO currentStatus = null)
        {
            // The permit and organisation lookups are awaited, while the approver name and time
            // zone come from synchronous repo calls on the same connection.
            var workPermitDetails = await _repo.GetWorkPermitById(orgId, workPermitId);
            var organisation = await new OrganisationRepo(_conn)
                .GetOrgById(orgId);
            string approverName = new UsersRepo(_conn)
                .GetUserDisplayName(approverId);
            var organisationTimeZone = new OrganisationRepo(_conn)
                .GetTimeZoneByOrgId(orgId);

            // Uses the past-tense name of the status passed in, so a sequence with its own status
            // name reads that way; with no status, or one whose past-tense name is null, the text
            // is Approved.
            string statusName = currentStatus?.PastTenseName ?? "Approved";

            Event @event = new Event("WORK_PERMIT_APPROVED_INFORM_TO_CREATOR_NOTIFICATION");
            // The message goes to the user recorded as the permit's initiator, addressed by id.
            @event.Add("CreatorId", workPermitDetails.InitiatedBy.ToString());
            @event.Add("ApproverName", approverName);
            @event.Add("WorkPermitId", workPermitDetails.Id.ToString());
            @event.Add("WorkPermitUid", workPermitDetails.Uid.ToString());
            @event.Add("SiteName", workPermitDetails.SiteName);
            @event.Add("OrganisationName", organisation.OrganisationName);
            @event.Add("StatusPastTenseName", statusName);
            // approvedOn is rendered in the organisation's time zone; the caller in this class
            // passes DateTime.UtcNow, so the helper receives a UTC time.
            @event.Add("ApprovedOn", DateConversionHelper
                .ConvertDateTimeToLocalString(approvedOn, organisationTimeZone));
            @event.Add("OrgId", orgId);

            LogInfo($"Pushing WorkPermit Approved Inform to Creator Notification Event to NSQ",
                callerName: nameof(SendWorkPermitApprovedInformToCreatorNotificationAsync));
            LogInfo($"NotificationObject: {{@Object}}", @event,
                callerName: nameof(SendWorkPermitApprovedInformToCreatorNotificationAsync));
            NsqHelper.AddToNSQ(@event,
                ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        #endregion Notification methods

        /// <summary>
        /// Processes next level approvers and determines the next status
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="workPermitId">Work Permit ID</param>
        /// <param name="currentStatus">Current work permit status</param>
        /// <returns>Next work permit status</returns>
        public async Task<WorkPermitStatusDBO> ProcessWorkPermitNextApproversAsync(int orgId, int workPermitId,
            int sequence, WorkPermitStatusDBO currentStatus)
        {
            // The acting approver is always the logged-in user; no approver id is taken from the
            // caller.
            int currentUserId = _currentUserDetails.CurentUserId;


            // Looks up this user's level-two approver entry at the given sequence on this permit;
            // null means the user holds no such slot, and then nothing is marked and the creator
            // is not told.
            var currentApprover = _repo.GetApproverByLevelSequenceUserId(
                currentUserId, 
                ApproverLevel.LevelTwo, 
                sequence, 
                workPermitId, 
                orgId);

            if (currentApprover != null)
            {
                // The approval is stored before the creator is notified and before the approver
                // list is read below, so the tally that follows already counts it.
                _repo.MarkApproverAsApproved(
                    currentApprover.Id, 
                    workPermitId, 
                    orgId, 
                    currentUserId);

                // The status passed in supplies the past-tense wording of the creator's message.
                await SendWorkPermitApprovedInformToCreatorNotificationAsync(
                    currentUserId, 
                    workPermitId, 
                    orgId, 
                    DateTime.UtcNow,
                    currentStatus
                ).ConfigureAwait(false);
            }

            // Sequences advance by one, so approving at sequence 1 invites the approvers at
            // sequence 2.
            int nextSequence = sequence + 1;

            // This invitation is sent whether or not a matching approver entry was found above;
            // when no approvers exist at nextSequence, no event is published.
            await SendNotificationToNextL2Approvers(
                workPermitId, 
                orgId, 
                nextSequence
            ).ConfigureAwait(false);

            // Reads every level-two approver of the permit across all sequences, not only the
            // current one.
            var approversAtLevel = _repo.GetApproversByLevelAndWorkPermitId(
                workPermitId, 
                orgId, 
                ApproverLevel.LevelTwo);

            // Example: three level-two approvers with two approved gives 3 against 2, so
            // PartiallyApprove; once the third approves, 3 equals 3 and the result is Approve. An
            // empty list gives 0 equals 0, which also yields Approve.
            int totalCurrentApprovers = approversAtLevel.Count;
            int approvedCurrentApprovers = approversAtLevel.Count(a => a.IsApproved);

            // if all current approvers approved, it's fully approved
            //   else still pending approval
            if (totalCurrentApprovers == approvedCurrentApprovers)
            {
                // The status returned is the organisation's own status row found at the enum's
                // position, so its name can differ per organisation.
                return _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.Approve);
            }
            else
            {
                return _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.PartiallyApprove);
            }
        }

        /// <summary>
        /// Sends notification to the approvers of the given sequence
        /// </summary>
        /// <param name="workPermitId">Work Permit ID</param>
        /// <param name="orgId">Organisation ID</param>
        public async Task SendNotificationToNextL2Approvers(int workPermitId, int orgId, int sequence)
        {
            // Keeps level-two approvers of exactly this sequence and drops entries whose UserId is
            // zero or negative.
            var approverUserIds = _repo.GetApproversByWorkPermitId(workPermitId, orgId)
                .Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Sequence == sequence)
                .ToList()
                .Where(a => a.UserId > 0) // Only valid user IDs
                .Select(a => a.UserId) // Returns User IDs
                .ToList();

            // An empty result, for example past the last sequence, means no event is published.
            if (approverUserIds.Count > 0)
            {
                // A user listed twice in one sequence gets one invitation: 5, 5, 7 becomes 5, 7.
                var distinctApproverUserIds = approverUserIds.Distinct().ToList(); // Distinct returns User IDs

                await SendWorkPermitApprovalInvitationNotificationAsync(distinctApproverUserIds, workPermitId, orgId,
                    sequence);
            }
        }

        #region Exports

        /// <summary>
        /// Exports work permit data into a CSV file and uploads it
        /// </summary>
        public async Task<BaseResponse> ExportWorkPermits(int orgId, WorkPermitFilterDTO filters)
        {
            // Starts as Fail so every early return reports failure; only the end of the try block
            // sets Success.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);

                OrganisationDBO organisation = await organisationRepo
                    .GetOrgById(orgId);

                if (organisation == null)
                {
                    // Only this path sets an HTTP code; the empty-result return further down keeps
                    // Fail without one.
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Get user's accessible sites and site types if not specified in request
                if (filters.SiteIds == null || !filters.SiteIds.Any())
                {
                    // An empty site filter is replaced by the sites the current user can access.
                    var incidentsRepo = new IncidentsRepo(_conn);
                    filters.SiteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                if (filters.WorkPermitTypeId == null || !filters.WorkPermitTypeId.Any())
                {
                    // Permit types default to those the user may access in the module named Work
                    // Permit; if that module id is zero or less, the type filter stays as it was.
                    int mimetoModuleId = new TaltetorRepo(_conn)
                        .GetMimetoModuleIdByModuleName("Work Permit");

                    if (mimetoModuleId > 0)
                    {
                        filters.WorkPermitTypeId = new UsersRepo(_conn)
                            .ResolveAccessibleModuleTypeIds(_currentUserDetails.CurentUserId, orgId, mimetoModuleId);
                    }
                }

                // Only role entries with a role id are kept, and a null list from the repo becomes
                // an empty one.
                List<int> roleIds = new TaltetorRepo(_conn)
                    .GetUserRoleByUserId(
                        _currentUserDetails.CurentUserId, 
                        orgId)
                    ?.Where(x => x != null && x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value).ToList()
                    ?? new List<int>();

                // With no roles the privilege check is skipped and the user is treated as not
                // privileged.
                bool isPrivileged = roleIds.Any() 
                    && await IsWorkPermitUserPrivilegedAsync(orgId, roleIds)
                    .ConfigureAwait(true);

                // Only privileged users see all permits. Everyone else gets access level OwnOnly, and
                // the repository then filters on CurrentUserId.
                filters.SeeAllWorkPermits = isPrivileged
                    ? WorkPermitAccessLevel.All
                    : WorkPermitAccessLevel.OwnOnly;
                filters.CurrentUserId = _currentUserDetails.CurentUserId;
                // Page zero with int.MaxValue as the limit asks the repository for all matching
                // rows in one page, since the export is not paged.
                filters.PageNumber = 0;
                filters.PageLimit = int.MaxValue;

                // Get filtered data
                WorkPermitListResponseDTO pagedData = await _repo.GetAllWorkPermitsAsync(orgId, filters);

                // The ids of the loaded permits feed one batched category lookup keyed by permit
                // id.
                List<int> workPermitIds = pagedData.WorkPermitList
                    .Select(x => x.Id)
                    .ToList();

                Dictionary<int, List<string>> jobCategoriesLookup = _repo
                    .GetJobCategoriesByWorkPermitIds(workPermitIds);

                // The list is replaced by what this call returns, so the category loop below works
                // on the returned objects.
                pagedData.WorkPermitList = GetWorkPermitPendingWithList(pagedData.WorkPermitList, orgId);

                // Populate CategoryNames from lookup table
                foreach (var workPermit in pagedData.WorkPermitList)
                {
                    // Permits missing from the lookup keep their existing category values; others
                    // get their names joined, such as Hot work, Electrical.
                    if (jobCategoriesLookup.ContainsKey(workPermit.Id))
                    {
                        workPermit.CategoryNames = jobCategoriesLookup[workPermit.Id];
                        workPermit.CategoryNameString = string.Join(", ", workPermit.CategoryNames);
                    }
                }

                LogInfo($"[WorkPermit] Export data fetch and mapping completed",
                    new { orgId, count = pagedData?.WorkPermitList?.Count ?? 0 }, nameof(ExportWorkPermits));

                // An empty result returns before any folder or file is touched.
                if (pagedData == null || pagedData.WorkPermitList == null || !pagedData.WorkPermitList.Any())
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    return response;
                }

                // Prepare file path
                string exportPath = ConfigurationManager.AppSettings["WORK_PERMIT_EXPORT_FOLDER"];
                string fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

                // The file name's timestamp uses the organisation's local time rather than server
                // time.
                string tz = organisationRepo.GetTimeZoneByOrgId(orgId);
                DateTime now = TimeConverter.LocalTime(DateTime.UtcNow, tz);

                // The name is the fixed prefix plus the local time in the configured pattern, and
                // the path adds the configured folder and a .csv ending.
                string fileName = $"{"TELMEVO_WORK_PERMIT_"}{now.ToString(fileDateFormat)}";
                // This relative path is used three times: mapped to a disk path, as the upload
                // target, and returned to the caller.
                string relativePath = Path.Combine(exportPath, $"{fileName}{".csv"}");
                // Needs a live HTTP request, because HttpContext.Current maps the path under the
                // application root.
                string filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);

                string folder = Path.GetDirectoryName(filePath);
                // Creates the export folder the first time it is missing.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var orgPrefs = await new OrganisationRepo(_conn)
                    .GetOrganisationPreferences(orgId);

                int mimetoModuleIdWP = new TaltetorRepo(_conn)
                    .GetMimetoModuleIdByModuleName("Work Permit");

                // Reads from the organisation preferences whether all columns are exported by
                // default for the Work Permit module, and hands that flag to the CSV writer.
                bool includeSupportingDocsWP = Utils.GetExportAllColumnsByDefaultFlag(orgPrefs, mimetoModuleIdWP);

                await WriteWorkPermitExportToCsv(filePath, pagedData.WorkPermitList, filters, includeSupportingDocsWP);
                // The file is written locally first; the upload then reads it from filePath.
                await AttachmentsHelper.UploadFileToS3Async(filePath, relativePath).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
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
                // Any failure, including file or upload errors, is logged and returned as Error
                // with the exception's message.
                LogError(ex, callerName: nameof(ExportWorkPermits));
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Builds a nine-column table in fixed order with one row per permit, in input order; the
        /// columns are added without a type, so they are string columns.
        /// </summary>
        private DataTable ConvertWorkPermitToDataTable(List<WorkPermitResponseDTO> workPermits)
        {
            DataTable dataTable = new DataTable();

            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            dataTable.Columns.Add("Permit UID");
            dataTable.Columns.Add("From date");
            dataTable.Columns.Add("To date");
            dataTable.Columns.Add("Sites");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Type of permit");
            dataTable.Columns.Add("Requested by");
            dataTable.Columns.Add("Status");
            dataTable.Columns.Add("Pending with");

            foreach (var workPermit in workPermits)
            {
                var row = dataTable.NewRow();

                row["Permit UID"] = workPermit.Uid;
                // An unset DateTime exports as a blank cell instead of the year 1 date; other
                // dates use day, abbreviated month and four-digit year.
                row["From date"] = (workPermit.StartDate == default)
                    ? string.Empty
                    : workPermit.StartDate.ToString("dd-MMM-yyyy");
                row["To date"] = (workPermit.EndDate == default)
                    ? string.Empty
                    : workPermit.EndDate.ToString("dd-MMM-yyyy");
                row["Sites"] = workPermit.SiteName;
                row["Department"] = workPermit.DepartmentName;
                // Reads the joined category string filled in during export; permits without
                // categories give whatever that property already held.
                row["Type of permit"] = workPermit.CategoryNameString;
                row["Requested by"] = workPermit.InitiatedByName;
                row["Status"] = workPermit.WorkPermitStatusPastTenseName;
                row["Pending with"] = workPermit.PendingWith;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }


        /// <summary>
        /// Builds the table from only the columns named in exportFilter.Column, keeping the same
        /// fixed column order whatever order the names appear in.
        /// </summary>
        private DataTable ConvertWorkPermitToDataTableWithCustomColumns(List<WorkPermitResponseDTO> workPermits,
            WorkPermitFilterDTO exportFilter)
        {
            DataTable dataTable = new DataTable();

            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            // Only add columns that are selected in Export filter
            if (exportFilter.Column.Contains("Uid"))
            {
                dataTable.Columns.Add("Permit UID");
            }
            if (exportFilter.Column.Contains("StartDate"))
            {
                dataTable.Columns.Add("From date");
            }
            if (exportFilter.Column.Contains("EndDate"))
            {
                dataTable.Columns.Add("To date");
            }
            if (exportFilter.Column.Contains("SiteName"))
            {
                dataTable.Columns.Add("Sites");
            }
            if (exportFilter.Column.Contains("DepartmentName"))
            {
                dataTable.Columns.Add("Department");
            }
            if (exportFilter.Column.Contains("CategoryName"))
            {
                dataTable.Columns.Add("Type of permit");
            }
            if (exportFilter.Column.Contains("InitiatedByName"))
            {
                dataTable.Columns.Add("Requested by");
            }
            if (exportFilter.Column.Contains("WorkPermitStatusPastTenseName"))
            {
                dataTable.Columns.Add("Status");
            }
            // Unlike the others, PendingWith is matched ignoring case, so pendingwith in any
            // casing selects it.
            if (exportFilter.Column.IndexOf("PendingWith", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                dataTable.Columns.Add("Pending with");
            }

            foreach (var workPermit in workPermits)
            {
                var row = dataTable.NewRow();

                // Only add data for selected columns
                if (exportFilter.Column.Contains("Uid"))
                {
                    row["Permit UID"] = workPermit.Uid;
                }
                if (exportFilter.Column.Contains("StartDate"))
                {
                    // Dates here start with a tab character, which the fixed-column table does not
                    // add; unset dates stay blank.
                    row["From date"] = (workPermit.StartDate == default)
                        ? string.Empty
                        : "\t" + workPermit.StartDate.ToString("dd-MMM-yyyy");
                }
                if (exportFilter.Column.Contains("EndDate"))
                {
                    row["To date"] = (workPermit.EndDate == default)
                        ? string.Empty
                        : "\t" + workPermit.EndDate.ToString("dd-MMM-yyyy");
                }
                if (exportFilter.Column.Contains("SiteName"))
                {
                    row["Sites"] = workPermit.SiteName;
                }
                if (exportFilter.Column.Contains("DepartmentName"))
                {
                    row["Department"] = workPermit.DepartmentName;
                }
                if (exportFilter.Column.Contains("CategoryName"))
                {
                    row["Type of permit"] = workPermit.CategoryNameString;
                }
                if (exportFilter.Column.Contains("InitiatedByName"))
                {
                    row["Requested by"] = workPermit.InitiatedByName;
                }
                if (exportFilter.Column.Contains("WorkPermitStatusPastTenseName"))
                {
                    row["Status"] = workPermit.WorkPermitStatusPastTenseName;
                }
                if (exportFilter.Column.IndexOf("PendingWith", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    row["Pending with"] = workPermit.PendingWith;
                }

                // Unselected columns were never added, so each row holds only the chosen fields.
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }
        #endregion
    }
}
