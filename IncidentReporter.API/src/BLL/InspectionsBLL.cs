/*
 * Runs the business logic for inspections and inspection types on top of InspectionsRepo and the
 * other repositories, and wraps every outcome in a BaseResponse rather than letting exceptions
 * escape. Create and update calls validate their input, write the main record, then add the
 * dependent rows: checks, assignees, tasks, reminders, comments, attachments and an audit entry.
 * Created inspections also publish an assignee notification to a queue topic. One MySqlConnection
 * serves every repository built on it, and only CreateInspection and SaveNotificationUsersAsync
 * open it explicitly, each for a transaction. Files come from the current HttpContext request, and
 * exports are written under the web root and then uploaded by AttachmentsHelper.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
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
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic of the inspections module: inspection types (with their sites, asset types,
    /// processes and inspector roles), inspections with their checks, assignees, tasks, reminders,
    /// comments and files, their list, counts, export and PDF.
    /// </summary>
    public class InspectionsBLL : BaseBLL
    {
        /// <summary>
        /// Repository for all inspection reads and writes; it is built on _conn, so its calls share
        /// that connection and its transactions.
        /// </summary>
        private readonly InspectionsRepo _repo;
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Connection shared by _repo and by the UsersRepo, OrganisationRepo and IncidentsRepo
        /// instances made from it; it must be closed when a transaction helper opens it, or Open
        /// throws.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Kept so that helpers such as UID generation and audit logging can create repositories
        /// that use their own connections instead of _conn.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// One instance is bound to one caller: every created or modified row is stamped with that
        /// caller's id, and site filtering uses that caller's accessible sites.
        /// </summary>
        public InspectionsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new InspectionsRepo(_conn);
        }

        /// <summary>
        /// Id of the calling user, used as CreatedBy/ModifiedBy on every write and as the audit and
        /// filter user.
        /// </summary>
        private int UserId => _currentUserDetails.CurentUserId;

        #region Inspections

        /// <summary>
        /// Raises an inspection of a type in the organisation the request names, with its checks,
        /// assignees (informed through the queue), tasks and reminders.
        /// </summary>
        public async Task<BaseResponse> CreateInspection(InspectionRequestDTO request)
        {
            // Starts as Fail, so any early return that does not go through Error or SetError still
            // reports failure.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The type is looked up within the request's organisation, so a type id from
                // another organisation counts as not found; a null request or a SiteId of zero or
                // less is reported as a missing site before the type is checked.
                var type = request == null ? null : _repo.GetInspectionTypeByOrgId(request.OrganisationId, request.InspectionTypeId);
                if (request == null || request.SiteId <= 0 || type == null)
                {
                    return Error(response, 400, request == null || request.SiteId <= 0 ? "Site is required." : "Inspection type not found.");
                }
                int orgId = request.OrganisationId;
                var statuses = await _repo.GetAllInspectionStatus(orgId).ConfigureAwait(false);
                // An explicit status wins; otherwise the status with the lowest Position is used,
                // e.g. statuses at positions 2, 1 and 3 give the one at 1; no statuses leaves the
                // status null.
                int? statusId = request.InspectionStatusId ?? statuses.OrderBy(s => s.Position).FirstOrDefault()?.Id;

                // The name falls back to the type's name when blank, and the frequency falls back
                // to the type's frequency; SaveStatus defaults to Published.
                var inspection = new InspectionDBO
                {
                    Name = string.IsNullOrWhiteSpace(request.InspectionName) ? type.InspectionTypeName : request.InspectionName,
                    InspectionTypeId = request.InspectionTypeId,
                    OrganisationId = orgId,
                    CompanyId = request.CompanyId,
                    Location = request.Location,
                    SiteId = request.SiteId,
                    AssetId = request.AssetId,
                    AssetTypeId = request.AssetTypeId,
                    ProcessId = request.ProcessId,
                    NonTelmevoAssets = request.NonTelmevoAssets,
                    InspectionStatusId = statusId,
                    Frequency = (request.Frequency ?? type.Frequency).ToString(),
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = UserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = UserId,
                    Status = RecordStatus.Active,
                    DueDate = request.DueDate,
                    SaveStatus = request.SaveStatus ?? SaveStatus.Published,
                    DepartmentId = request.DepartmentId,
                    AreaId = request.AreaId,
                    ProjectId = request.ProjectId
                };

                // The UID, the inspection row and its checks are written in one transaction, so a
                // failure in any of them leaves no partial inspection; the steps after the commit
                // run outside it.
                _conn.Open();
                using (var transaction = _conn.BeginTransaction())
                {
                    // The UID prefix is built from short codes the repo reads for this
                    // inspection's organisation, site and type; see GenerateInspectionUidAsync for
                    // the serial.
                    inspection.Uid = await GenerateInspectionUidAsync(orgId, _repo.GetShortCodeByOrgId(inspection, transaction)).ConfigureAwait(false);
                    inspection.Id = await _repo.CreateInspection(inspection, transaction).ConfigureAwait(false);
                    // Check precedence: the request's checks, then the type's Config token, then
                    // the type's ConfigJson text parsed, else null; the chosen token is stored as
                    // compact JSON.
                    await _repo.InsertInspectionChecks(new InspectionCheckDBO
                    {
                        InspectionId = inspection.Id,
                        ConfigChecks = (request.InspectionChecks ?? type.Config ?? (type.ConfigJson == null ? null : JToken.Parse(type.ConfigJson)))?.ToString(Formatting.None),
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = UserId,
                        Status = RecordStatus.Active
                    }, transaction).ConfigureAwait(false);
                    transaction.Commit();
                }
                // Closed right after the commit because later helpers such as
                // SaveNotificationUsersAsync open _conn themselves; the finally block closes it
                // again when an exception skips this line.
                _conn.Close();

                // Duplicate user ids are removed, e.g. [5, 5, 8] assigns users 5 and 8 once each;
                // the same list feeds the notification.
                var assignees = (request.AssignedToUser ?? new List<int>()).Distinct().ToList();
                if (assignees.Any())
                {
                    await _repo.InsertAssignedToUsers(assignees.Select(id => new InspectionAssignedToUser
                    {
                        InspectionId = inspection.Id, AssignedToUserId = id, CreatedBy = UserId, CreatedOn = DateTime.UtcNow,
                        ModifiedBy = UserId, ModifiedOn = DateTime.UtcNow, Status = (int)RecordStatus.Active
                    }).ToList()).ConfigureAwait(false);
                }
                // Tasks are linked only when ids are given; an empty list leaves the tasks
                // untouched.
                if (request.TaskIds != null && request.TaskIds.Any())
                {
                    await _repo.UpdateInspectionAssociatedTasks(inspection.Id, request.TaskIds).ConfigureAwait(false);
                }
                // Needs inspection.Id, Uid and DueDate set, which is why it runs after the insert;
                // with no due date the reminders are stored without per-user trigger rows.
                await SaveRemindersAsync(inspection, request.RemindersConfig).ConfigureAwait(false);
                // The first history entry records the creation with the new UID.
                _repo.InsertInspectionComment(inspection.Id, InspectionCommentEntityType.Inspection, "Created the inspection " + inspection.Uid, UserId);
                await LogAuditAsync(inspection.Id, AuditLogEntityType.Inspection, AuditLogChangeType.Created, null, new { inspection.Name, inspection.Uid }).ConfigureAwait(false);

                // Re-read so that the response and the notification carry the display values the
                // repo joins in, such as site, status and raiser names.
                var created = await _repo.GetInspectionByOrgIdInspectionId(orgId, inspection.Id).ConfigureAwait(false);
                if (assignees.Any())
                {
                    // Fields for the assignee notification; when the re-read returns nothing, the
                    // type name stands in for Type and the other display fields are null.
                    var notificationObject = new Event(Events.NOTIFICATION_FOR_INSPECTION_ASSIGNEES.ToString());
                    notificationObject.Add("UserIds", JsonConvert.SerializeObject(assignees));
                    notificationObject.Add("InspectionUID", inspection.Uid);
                    notificationObject.Add("Name", inspection.Name);
                    notificationObject.Add("Type", created?.InspectionType ?? type.InspectionTypeName);
                    notificationObject.Add("Site", created?.SiteName);
                    notificationObject.Add("InspectionId", inspection.Id);
                    notificationObject.Add("Status", created?.InspectionStatus);
                    notificationObject.Add("CreatedBy", created?.RaisedByName);
                    notificationObject.Add("CreatedOn", inspection.CreatedOn.ToString("o"));
                    notificationObject.Add("OrganisationId", orgId);
                    LogInfo("NotificationObject: {@Object}", notificationObject, nameof(CreateInspection));
                    // Published only when someone was assigned; the topic name comes from the
                    // NOTIFICATIONS_TOPIC_NAME app setting.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Inspection created successfully.";
                response.Data = created;
            }
            catch (Exception ex)
            {
                // Any exception, including one from UID generation when the organisation has no
                // UID format, ends as an Error response carrying the exception message.
                SetError(response, ex);
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        public async Task<BaseResponse> GetAllInspectionStatus(int orgId)
        {
            // Plain read through Run; a repository exception becomes an Error response instead of
            // escaping.
            return await Run(async () => (object)await _repo.GetAllInspectionStatus(orgId).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetAllCheckTypes()
        {
            return await Run(async () => (object)await _repo.GetAllCheckTypes().ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetAllInspection(int orgId, InspectionFilterDBO filter)
        {
            // A null filter becomes an empty one, and WithUserSites then limits it to the caller's
            // accessible sites when no site is chosen.
            return await Run(() => Task.FromResult((object)_repo.GetAllInspections(orgId, WithUserSites(orgId, filter ?? new InspectionFilterDBO())))).ConfigureAwait(false);
        }

        /// <summary>
        /// The app's feed: the inspections that need the user's action now, and those the user
        /// is associated with.
        /// </summary>
        public async Task<BaseResponse> GetAllInspectionApp(int orgId, InspectionFilterDBO filter)
        {
            return await Run(async () =>
            {
                // Role ids of the caller in this organisation; entries without a role are skipped
                // before the cast.
                var roleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(UserId, orgId)
                    .Where(r => r.MimetoRoleId != null).Select(r => (int)r.MimetoRoleId).ToList();
                // The app filter also carries the caller's departments and the organisation's time
                // zone; SaveStatus defaults to Published when no filter or no save status is
                // given.
                var appFilter = new InspectionAppFilterDBO
                {
                    OrgId = orgId,
                    CurrentUserId = UserId,
                    RoleIds = roleIds,
                    DepartmentIds = new InspectionsRepo(_conn).GetUserDepartments(UserId, orgId).Select(d => d.Id).ToList(),
                    AlreadyFetchedIds = new List<int>(),
                    Filters = WithUserSites(orgId, filter ?? new InspectionFilterDBO()),
                    SaveStatus = (filter?.SaveStatus) ?? SaveStatus.Published,
                    TimeZone = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId) ?? "UTC")
                };
                return (object)new InspectionResponseApp
                {
                    // Both lists are queried one after the other with the same filter object.
                    ImmediateInspection = await _repo.GetImmediateActionInspection(appFilter).ConfigureAwait(false),
                    AssociatedInspection = await _repo.GetUserAssoicatedInspection(appFilter).ConfigureAwait(false)
                };
            }).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetInspectionByOrgIdInspectionId(int orgId, int inspectionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // LoadInspectionAsync returns null for both a missing and an inactive inspection,
                // so either gives 404.
                var inspection = await LoadInspectionAsync(orgId, inspectionId).ConfigureAwait(false);
                if (inspection == null)
                {
                    return Error(response, 404, "No inspection found for the given Id.");
                }
                response.Status = ResponseStatus.Success;
                response.Data = inspection;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        public async Task<BaseResponse> DeleteInspection(int orgId, int inspectionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var inspection = await _repo.GetInspectionByOrgIdInspectionId(orgId, inspectionId).ConfigureAwait(false);
                // Only active inspections can be deleted, so deleting the same inspection a second
                // time returns 404.
                if (inspection == null || inspection.Status != RecordStatus.Active)
                {
                    return Error(response, 404, "No inspection found for the given Id.");
                }
                // After the soft delete, the reminders and their per-user status rows are removed
                // so no pending reminder remains for the inspection.
                await _repo.SoftDeleteInspection(orgId, inspectionId).ConfigureAwait(false);
                await _repo.DeleteInspectionRemindersByInspectionId(inspectionId).ConfigureAwait(false);
                await _repo.DeleteInspectionReminderStatusByInspectionId(inspectionId).ConfigureAwait(false);
                // The audit keeps the name and UID as the old value, with no new value.
                await LogAuditAsync(inspectionId, AuditLogEntityType.Inspection, AuditLogChangeType.Deleted, new { inspection.Name, inspection.Uid }, null).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Message = "Inspection deleted successfully.";
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Changes an inspection from the form's "Request" (InspectionUpdateRequestDTO); the form's
        /// files are added to the inspection.
        /// </summary>
        public async Task<BaseResponse> UpdateInspectionDetails(int orgId, int inspectionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = await _repo.GetInspectionByOrgIdInspectionId(orgId, inspectionId).ConfigureAwait(false);
                if (existing == null || existing.Status != RecordStatus.Active)
                {
                    return Error(response, 404, "No inspection found for the given Id.");
                }
                // The body is multipart: the JSON change set travels in the "Request" form field
                // and the files in the request's file collection.
                string form = HttpContext.Current.Request.Form.Get("Request");
                if (string.IsNullOrWhiteSpace(form))
                {
                    return Error(response, 400, "Request body not found");
                }
                var request = JsonConvert.DeserializeObject<InspectionUpdateRequestDTO>(form);
                // A status id that is given must exist; null leaves the status unchanged.
                if (request.InspectionStatusId.HasValue && await _repo.GetInspectionStatusById(request.InspectionStatusId.Value).ConfigureAwait(false) == null)
                {
                    return Error(response, 400, "Inspection status not found.");
                }

                // Details are written before the related rows and outside any transaction, so a
                // later failure keeps the changes already made.
                _repo.UpdateInspectionDetails(inspectionId, request, UserId);
                // Null checks leave the stored checks as they are; given checks replace them as
                // compact JSON.
                if (request.InspectionChecks != null)
                {
                    await _repo.UpdateInspectionChecks(new InspectionCheckDBO
                    {
                        InspectionId = inspectionId, ConfigChecks = request.InspectionChecks.ToString(Formatting.None), ModifiedBy = UserId, ModifiedOn = DateTime.UtcNow
                    }, null).ConfigureAwait(false);
                }
                if (request.AssignedToUser != null)
                {
                    // The assignee list is diffed against the current one, e.g. current [1, 2, 3]
                    // and requested [2, 3, 4] remove 1 and add 4; an empty list removes everyone
                    // and null changes nothing.
                    var current = (await _repo.GetInspectionAssignees(inspectionId).ConfigureAwait(false)).Select(a => a.AssignedToUserId).ToList();
                    var removed = current.Except(request.AssignedToUser).ToList();
                    if (removed.Any()) await _repo.SoftDeleteInspectionAssignees(inspectionId, removed).ConfigureAwait(false);
                    var added = request.AssignedToUser.Except(current).Distinct().ToList();
                    if (added.Any())
                    {
                        await _repo.InsertAssignedToUsers(added.Select(id => new InspectionAssignedToUser
                        {
                            InspectionId = inspectionId, AssignedToUserId = id, CreatedBy = UserId, CreatedOn = DateTime.UtcNow,
                            ModifiedBy = UserId, ModifiedOn = DateTime.UtcNow, Status = (int)RecordStatus.Active
                        }).ToList()).ConfigureAwait(false);
                    }
                }
                // Null leaves the linked tasks alone; any list, even an empty one, is passed on to
                // the repo.
                if (request.TaskIds != null)
                {
                    await _repo.UpdateInspectionAssociatedTasks(inspectionId, request.TaskIds).ConfigureAwait(false);
                }
                // Reminders are rebuilt from scratch: the old reminders and their status rows are
                // deleted first, and the new triggers use the requested due date or else the
                // stored one.
                if (request.RemindersConfig != null)
                {
                    await _repo.DeleteInspectionRemindersByInspectionId(inspectionId).ConfigureAwait(false);
                    await _repo.DeleteInspectionReminderStatusByInspectionId(inspectionId).ConfigureAwait(false);
                    // Changes only the in-memory copy so that SaveRemindersAsync computes triggers
                    // from the right date.
                    existing.DueDate = request.DueDate ?? existing.DueDate;
                    await SaveRemindersAsync(existing, request.RemindersConfig).ConfigureAwait(false);
                }
                if (request.DeleteAttachmentsIds != null)
                {
                    // Each listed attachment is deleted only as an attachment of this inspection.
                    foreach (var attachmentId in request.DeleteAttachmentsIds)
                        _repo.DeleteAttachments(attachmentId, inspectionId, EntityType.Inspections);
                }
                // A null result means an uploaded file had an unknown type; the response already
                // holds the 400 error, so it is returned as is.
                var saved = SaveRequestFiles(response, orgId, EntityType.Inspections, inspectionId);
                if (saved == null)
                {
                    return response;
                }
                // A non-blank comment becomes an inspection history entry by the caller.
                if (!string.IsNullOrWhiteSpace(request.Comments))
                {
                    _repo.InsertInspectionComment(inspectionId, InspectionCommentEntityType.Inspection, request.Comments, UserId);
                }

                // Reloaded with checks, assignees, reminders and attachments; only status and
                // location are compared in the audit entry.
                var updated = await LoadInspectionAsync(orgId, inspectionId).ConfigureAwait(false);
                await LogAuditAsync(inspectionId, AuditLogEntityType.Inspection, AuditLogChangeType.Updated,
                    new { existing.InspectionStatus, existing.Location }, new { updated.InspectionStatus, updated.Location }).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Message = "Inspection updated successfully.";
                response.Data = updated;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        public async Task<BaseResponse> UpdateInspectionChecks(UpdateInspectionChecksDTO updateChecks, int orgId, int inspectionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = await _repo.GetInspectionByOrgIdInspectionId(orgId, inspectionId).ConfigureAwait(false);
                if (existing == null || existing.Status != RecordStatus.Active)
                {
                    return Error(response, 404, "No inspection found for the given Id.");
                }
                // The checks are required here, unlike in UpdateInspectionDetails where they are
                // optional.
                if (updateChecks?.InspectionChecks == null)
                {
                    return Error(response, 400, "INSPECTION_CHECKS_REQUIRED");
                }
                await _repo.UpdateInspectionChecks(new InspectionCheckDBO
                {
                    InspectionId = inspectionId, ConfigChecks = updateChecks.InspectionChecks.ToString(Formatting.None), ModifiedBy = UserId, ModifiedOn = DateTime.UtcNow
                }, null).ConfigureAwait(false);
                // The due date is stored and copied onto the loaded record before any reminders
                // are rebuilt, so new trigger dates follow the new due date.
                if (updateChecks.DueDate.HasValue)
                {
                    await _repo.UpdateInspectionDueDate(inspectionId, updateChecks.DueDate, UserId, null).ConfigureAwait(false);
                    existing.DueDate = updateChecks.DueDate;
                }
                // Given reminders replace all existing reminders and status rows; null keeps them
                // unchanged.
                if (updateChecks.RemindersConfig != null)
                {
                    await _repo.DeleteInspectionRemindersByInspectionId(inspectionId).ConfigureAwait(false);
                    await _repo.DeleteInspectionReminderStatusByInspectionId(inspectionId).ConfigureAwait(false);
                    await SaveRemindersAsync(existing, updateChecks.RemindersConfig).ConfigureAwait(false);
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Inspection checks updated successfully.";
                response.Data = await LoadInspectionAsync(orgId, inspectionId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetInspectionAssociatedTasks(int orgId, int inspectionId)
        {
            return await Run(() => Task.FromResult((object)_repo.GetInspectionAssociatedTasks(orgId, inspectionId))).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetInspectionsByAssetId(int orgId, int assetId, InspectionByAssetIdFilterDto filter)
        {
            // A null filter passes Top as 0 to the repo; each row is reduced to the fields of the
            // asset view.
            return await Run(() => Task.FromResult((object)_repo.GetInspectionsByAssetId(orgId, assetId, filter?.Top ?? 0)
                .Select(i => new InspectionByAssetResponseDto
                {
                    Id = i.Id, Uid = i.Uid, Name = i.Name, InspectionType = i.InspectionType, InspectionStatus = i.InspectionStatus,
                    SiteName = i.SiteName, RaisedByName = i.RaisedByName, CreatedOn = i.CreatedOn
                }).ToList())).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetInspectionCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            // A null filter is replaced by an empty DashboardCountFilters before the repo call.
            return await Run(async () => (object)await _repo.GetDashboardInspectionCounts(orgId, siteId, filter ?? new DashboardCountFilters()).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetMultiSiteInspectionCounts(int orgId, MultiDashboardCountFilters filter)
        {
            // Same as the single-site counts, with the multi-site filter type and an empty
            // default.
            return await Run(async () => (object)await _repo.GetMultiDashboardInspectionCounts(orgId, filter ?? new MultiDashboardCountFilters()).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetAllInspectionStatusCountAsync(int orgId, InspectionFilterDBO filter)
        {
            // The counts use the same caller-site limiting as the inspection list.
            return await Run(async () => (object)await _repo.GetInspectionStatusCount(orgId, WithUserSites(orgId, filter ?? new InspectionFilterDBO())).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<BaseResponse> ExportInspections(int orgId, ExportColumnsFilter exportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // ExportColumnsFilter is passed where an InspectionFilterDBO is expected, so it
                // carries the same site and user filtering as the list.
                exportFilter = exportFilter ?? new ExportColumnsFilter();
                WithUserSites(orgId, exportFilter);
                // Paging is cleared so the export covers every matching inspection.
                exportFilter.PageNumber = 0;
                exportFilter.PageLimit = 0;
                var result = _repo.GetAllInspections(orgId, exportFilter);
                // With no rows the response stays Fail with a message and no file is written.
                if (result.Inspections == null || !result.Inspections.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The name uses the organisation's local time in the EXPORTED_FILE_DATE_FORMAT app
                // setting, so two exports in the same formatted time get the same name.
                string fileName = "Inspections_" + TimeConverter.LocalTime(DateTime.UtcNow, timeZone).ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]);
                string filePathToExport = Path.Combine(ConfigurationManager.AppSettings["INSPECTION_EXPORT_CSV_FOLDER"], fileName + ".xls");
                string webRootPath = HttpContext.Current.Server.MapPath("~/" + filePathToExport);
                // The folder under the web root is created if it is missing, because writing the
                // sheet needs it to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(webRootPath));

                // Fixed set of exportable columns; the sheet keeps the order of this array, and a
                // requested name not in it is ignored, matched without regard to case.
                var columns = new[] { "Uid", "Name", "InspectionType", "SiteName", "DepartmentName", "InspectionStatus", "RaisedByName", "DueDate", "CreatedOn" };
                // The requested columns, when given, choose and order the sheet's columns.
                var selected = exportFilter.Column != null && exportFilter.Column.Any()
                    ? columns.Where(c => exportFilter.Column.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray()
                    : columns;
                var table = new DataTable();
                foreach (var column in selected) table.Columns.Add(column);
                foreach (var i in result.Inspections)
                {
                    var values = new Dictionary<string, object>
                    {
                        ["Uid"] = i.Uid, ["Name"] = i.Name, ["InspectionType"] = i.InspectionType, ["SiteName"] = i.SiteName,
                        ["DepartmentName"] = i.DepartmentName, ["InspectionStatus"] = i.InspectionStatus, ["RaisedByName"] = i.RaisedByName,
                        ["DueDate"] = i.DueDate.HasValue ? DateConversionHelper.ConvertDateToString(i.DueDate.Value) : string.Empty,
                        ["CreatedOn"] = DateConversionHelper.ConvertDateTimeToLocalString(i.CreatedOn, timeZone)
                    };
                    // Values are taken in the selected column order; nulls become empty strings.
                    // The due date is written as a date only, and CreatedOn in the organisation's
                    // local time.
                    table.Rows.Add(selected.Select(c => values[c] ?? string.Empty).ToArray());
                }
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, table), new Dictionary<string, DataTable>(), webRootPath);
                // The local file is uploaded under the same relative path that the response
                // returns to the caller.
                AttachmentsHelper.UploadFileToS3(webRootPath, filePathToExport);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = filePathToExport } };
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Writes one inspection (details, checklist, signatures) as a PDF from the inspection
        /// template and returns its path.
        /// </summary>
        public async Task<BaseResponse> ExportInspectionPDF(int inspectionId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var inspection = await LoadInspectionAsync(orgId, inspectionId).ConfigureAwait(false);
                if (inspection == null)
                {
                    return Error(response, 404, "No inspection found for the given Id.");
                }
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The path is per organisation: slashes in the UID become underscores and UTC
                // ticks are appended, e.g. UID "A/B/00013" gives "A_B_00013_<ticks>.pdf"; an
                // inspection without a UID uses its id.
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["INSPECTION_EXPORT_CSV_FOLDER"], orgId.ToString(),
                    (inspection.Uid ?? inspectionId.ToString()).Replace("/", "_") + "_" + DateTime.UtcNow.Ticks + ".pdf");
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                // Every value placed in the HTML template is HTML-encoded, with null written as
                // empty.
                string Encode(object value) => WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
                var checklist = new StringBuilder();
                var signatures = new StringBuilder();
                // Reads Sections[].Checks[] from the checks JSON; missing or non-array nodes are
                // treated as empty, so an inspection without checks still renders.
                foreach (var section in inspection.ConfigChecksJson?["Sections"] as JArray ?? new JArray())
                {
                    checklist.Append("<tr><th colspan='3'>").Append(Encode(section["SectionName"])).Append("</th></tr>");
                    foreach (var check in section["Checks"] as JArray ?? new JArray())
                    {
                        var row = "<tr><td>" + Encode(check["Check"]) + "</td><td>" + Encode(check["Value"]) + "</td><td>" + Encode(check["Remarks"]) + "</td></tr>";
                        // Checks whose Type is "signature", in any letter case, go to the
                        // signature table; all other checks go to the checklist under their
                        // section's header row.
                        if (string.Equals((string)check["Type"], "signature", StringComparison.OrdinalIgnoreCase)) signatures.Append(row);
                        else checklist.Append(row);
                    }
                }
                // An organisation with a banner gets an image from MEDIA_SERVER_URL; otherwise its
                // name is shown as a heading.
                string banner = string.IsNullOrWhiteSpace(organisation?.OrganisationBanner)
                    ? "<h2>" + Encode(organisation?.OrganisationName) + "</h2>"
                    : "<img src='" + Encode(ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + organisation.OrganisationBanner) + "'>";
                // Each Placeholder names a slot in the inspection template that receives the given
                // content; the checklist and signature bodies are already-encoded HTML rows.
                var contents = new List<ContentMetaData>
                {
                    new ContentMetaData { Placeholder = "OrganisationBanner", Content = banner },
                    new ContentMetaData { Placeholder = "InspectionUID", Content = Encode(inspection.Uid) },
                    new ContentMetaData { Placeholder = "OrganisationName", Content = Encode(organisation?.OrganisationName) },
                    new ContentMetaData { Placeholder = "InspectionDate", Content = Encode(DateConversionHelper.ConvertDateTimeToLocalString(inspection.CreatedOn, timeZone)) },
                    new ContentMetaData { Placeholder = "InspectionStatus", Content = Encode(inspection.InspectionStatus) },
                    new ContentMetaData { Placeholder = "CategoryName", Content = Encode(inspection.InspectionType) },
                    new ContentMetaData { Placeholder = "SiteName", Content = Encode(inspection.SiteName) },
                    new ContentMetaData { Placeholder = "InitiatedBy", Content = Encode(inspection.RaisedByName) },
                    new ContentMetaData { Placeholder = "ChecklistTableBody", Content = checklist.ToString() },
                    new ContentMetaData { Placeholder = "SignatureBody", Content = signatures.ToString() }
                };
                string basePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string templatePath = Path.Combine(basePath, ConfigurationManager.AppSettings["TEMPLATES_FOLDER"], ConfigurationManager.AppSettings["INSPECTION_PDF_TEMPLATE"]);
                // The template and the executable path are both resolved under API_BASE_FOLDER
                // from app settings.
                PdfDocumentGenerator.GeneratePdfByTemplate(Path.Combine(basePath, ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"]), templatePath, contents, filePath);
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        #endregion

        #region Comments and files

        public async Task<BaseResponse> GetInspectionComments(int orgId, int entityId, InspectionCommentEntityType entityType)
        {
            return await Run(() =>
            {
                // Attachments are loaded one query per history entry; orgId does not take part in
                // the lookup.
                var history = _repo.GetInspectionHistory(entityId, entityType);
                foreach (var entry in history)
                    entry.InspectionAttachments = _repo.GetAttachments(EntityType.InspectionHistory, entry.Id);
                return Task.FromResult((object)history);
            }).ConfigureAwait(false);
        }

        public async Task<BaseResponse> UploadInspectionCommentMedia(int orgId, int inspectionId, int inspectionCommentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The comment must belong to this inspection's history, so a comment id from another
            // inspection gives 404.
            if (!_repo.GetInspectionHistory(inspectionId, InspectionCommentEntityType.Inspection).Any(h => h.Id == inspectionCommentId))
            {
                return Error(response, 404, "No comment found for the given Id.");
            }
            var saved = SaveRequestFiles(response, orgId, EntityType.InspectionHistory, inspectionCommentId);
            // Returns the attachment list on success; otherwise the response carrying the file
            // error.
            return await Task.FromResult(saved ?? response);
        }

        public async Task<BaseResponse> InsertAssociatedAttachment(int orgId, int inspectionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Files are only added to active inspections.
            var inspection = await _repo.GetInspectionByOrgIdInspectionId(orgId, inspectionId).ConfigureAwait(false);
            if (inspection == null || inspection.Status != RecordStatus.Active)
            {
                return Error(response, 404, "No inspection found for the given Id.");
            }
            return SaveRequestFiles(response, orgId, EntityType.Inspections, inspectionId) ?? response;
        }

        public BaseResponse UploadAssociatedDocument(int inspectionTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The type is looked up in the caller's organisation from the request details, and the
            // files are stored under that type's organisation.
            var type = _repo.GetInspectionTypeDetails(_currentUserDetails.OrgId, inspectionTypeId);
            if (type == null)
            {
                return Error(response, 404, "No inspection type found for the given Id.");
            }
            return SaveRequestFiles(response, type.OrganisationId, EntityType.InspectionTypeAssociatedDocuments, inspectionTypeId) ?? response;
        }

        /// <summary>
        /// Saves the request's files in the inspections attachments folder and returns their paths;
        /// they are linked to a record when it is created or changed.
        /// </summary>
        public BaseResponse UploadFiles(int orgId, HttpRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var files = new List<InspectionAttachmentDBO>();
                // Files are saved to storage only and get no EntityType, EntityId or database row
                // here; the first invalid file stops the loop with a 400, and files saved before
                // it stay saved.
                for (int i = 0; i < request.Files.Count; i++)
                {
                    var file = SaveFile(orgId, request.Files[i]);
                    if (file == null)
                    {
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        return Error(response, 400, "Invalid file.");
                    }
                    files.Add(file);
                }
                response.Status = ResponseStatus.Success;
                response.Data = files;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        #endregion

        #region Inspection types

        public async Task<BaseResponse> CreateInspectionType(int orgId, CreateInspectionTypeDTO dto)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Validation runs in order: name, then at least one site, then a name not already
                // used in the organisation (0 excludes no existing type).
                if (dto == null || string.IsNullOrWhiteSpace(dto.InspectionTypeName))
                {
                    return Error(response, 400, "Inspection type name is required.");
                }
                if (dto.SiteIds == null || !dto.SiteIds.Any())
                {
                    return Error(response, 400, "SITE_ID_REQUIRED");
                }
                if (_repo.InspectionTypeNameExists(orgId, dto.InspectionTypeName, 0))
                {
                    return Error(response, 400, "An inspection type with this name already exists.");
                }
                // The short code comes from the name's initials, and the first asset type id
                // becomes the type's own AssetTypeId; a Config token wins over ConfigString, and
                // InspectionBasedOn defaults to Asset.
                int id = _repo.InsertInspectionType(new InspectionTypeDBO
                {
                    InspectionTypeName = dto.InspectionTypeName,
                    ShortCode = GenerateShortCode(dto.InspectionTypeName),
                    Frequency = dto.Frequency,
                    AssetTypeId = dto.AssetTypeIds?.FirstOrDefault(),
                    OrganisationId = orgId,
                    ConfigString = dto.Config?.ToString(Formatting.None) ?? dto.ConfigString,
                    SaveStatus = dto.SaveStatus,
                    InspectionBasedOn = dto.InspectionBasedOn ?? InspectionBasedOn.Asset,
                    IsForQrUser = dto.IsForQrUser,
                    CreatedBy = UserId
                });
                // Site, asset type, process and role links are written for the new id after the
                // type row exists.
                _repo.ReplaceInspectionTypeMappings(orgId, id, dto.SiteIds, dto.AssetTypeIds, dto.ProcessIds, dto.RoleIds, UserId);
                // Called after the site links change, so that sites now used by a type gain their
                // module associations.
                new OrganisationRepo(_conn).InsertMissingSiteModuleAssociations();
                // Always called on create, so a null or empty user list simply leaves the type
                // with no notification users.
                await SaveNotificationUsersAsync(orgId, id, dto.UserIds).ConfigureAwait(false);
                await LogAuditAsync(id, AuditLogEntityType.InspectionType, AuditLogChangeType.Created, null,
                    new { Name = dto.InspectionTypeName, Sites = _repo.GetSiteNames(orgId, dto.SiteIds) }).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Inspection type created successfully.";
                response.Data = _repo.GetInspectionTypeDetails(orgId, id);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        public async Task<BaseResponse> UpdateInspectionType(UpdateInspectionTypeDTO dto, int orgId, int inspectionTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Order of checks: a missing type gives 404 before a missing name gives 400; the
                // uniqueness check passes the type's own id, so keeping the current name is
                // allowed.
                var existing = _repo.GetInspectionTypeDetails(orgId, inspectionTypeId);
                if (existing == null)
                {
                    return Error(response, 404, "No inspection type found for the given Id.");
                }
                if (dto == null || string.IsNullOrWhiteSpace(dto.InspectionTypeName))
                {
                    return Error(response, 400, "Inspection type name is required.");
                }
                if (_repo.InspectionTypeNameExists(orgId, dto.InspectionTypeName, inspectionTypeId))
                {
                    return Error(response, 400, "An inspection type with this name already exists.");
                }
                // The short code is not recomputed on rename; InspectionBasedOn keeps the stored
                // value when the request omits it.
                _repo.UpdateInspectionType(new InspectionTypeDBO
                {
                    InspectionTypeId = inspectionTypeId,
                    OrganisationId = orgId,
                    InspectionTypeName = dto.InspectionTypeName,
                    Frequency = dto.Frequency,
                    ConfigString = dto.Config?.ToString(Formatting.None) ?? dto.ConfigString,
                    SaveStatus = dto.SaveStatus,
                    InspectionBasedOn = dto.InspectionBasedOn ?? existing.InspectionBasedOn,
                    IsForQrUser = dto.IsForQrUser,
                    ModifiedBy = UserId
                });
                // The mappings are replaced with the request's lists every time, whatever they
                // contain.
                _repo.ReplaceInspectionTypeMappings(orgId, inspectionTypeId, dto.SiteIds, dto.AssetTypeIds, dto.ProcessIds, dto.RoleIds, UserId);
                new OrganisationRepo(_conn).InsertMissingSiteModuleAssociations();
                // Null keeps the notification users, while an empty list clears them, because the
                // save deletes before it inserts.
                if (dto.UserIds != null)
                {
                    await SaveNotificationUsersAsync(orgId, inspectionTypeId, dto.UserIds).ConfigureAwait(false);
                }
                // Each listed document is deleted only as an associated document of this type.
                foreach (var attachmentId in dto.DeleteAttachmentIds ?? new List<int>())
                {
                    _repo.DeleteAttachments(attachmentId, inspectionTypeId, EntityType.InspectionTypeAssociatedDocuments);
                }
                await LogAuditAsync(inspectionTypeId, AuditLogEntityType.InspectionType, AuditLogChangeType.Updated,
                    new { Name = existing.InspectionTypeName }, new { Name = dto.InspectionTypeName }).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Inspection type updated successfully.";
                response.Data = _repo.GetInspectionTypeDetails(orgId, inspectionTypeId);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetInspectionTypeById(int orgId, int inspectionTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var type = _repo.GetInspectionTypeDetails(orgId, inspectionTypeId);
                if (type == null)
                {
                    return Error(response, 404, "No inspection type found for the given Id.");
                }
                // Notification users are kept apart from the type details, so they are added to
                // the loaded type here.
                type.UserIds = await _repo.GetInspectionTypeNotificationUserIds(inspectionTypeId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = type;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetAllInspectionTypes(int orgId, InspectionTypeFilter filter)
        {
            return await Run(() => Task.FromResult((object)_repo.GetAllInspectionTypes(orgId, filter))).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetUserInspectionTypes(int orgId, int userId, bool isForQrUser)
        {
            return await Run(async () =>
            {
                // Roles are those of the userId argument, which need not be the caller.
                var roleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(userId, orgId)
                    .Where(r => r.MimetoRoleId != null).Select(r => (int)r.MimetoRoleId).ToList();
                return (object)await _repo.GetUserAllowedInspectionType(orgId, roleIds, isForQrUser).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        public async Task<BaseResponse> GetInspectionTypeDropDownByAssetTypeId(int orgId, InspectionTypeFilterParams filterParams)
        {
            filterParams = filterParams ?? new InspectionTypeFilterParams();
            // Null id lists become empty lists before the repo call.
            return await Run(async () => (object)await _repo.GetInspectionTypesByAssetTypeIds(orgId,
                filterParams.AssetTypeIds ?? new List<int>(), filterParams.ProcessIds ?? new List<int>(), filterParams.SiteIds ?? new List<int>()).ConfigureAwait(false)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes a type and, with it, the inspections of that type.
        /// </summary>
        public async Task<BaseResponse> DeleteInspectionType(int orgId, int inspectionTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = _repo.GetInspectionTypeDetails(orgId, inspectionTypeId);
                if (existing == null)
                {
                    return Error(response, 404, "No inspection type found for the given Id.");
                }
                // The type's inspections are soft-deleted first, then the type itself; with no
                // inspections only the type is deleted.
                var inspectionIds = await _repo.GetAllInspectionByInspectionType(orgId, inspectionTypeId).ConfigureAwait(false);
                if (inspectionIds != null && inspectionIds.Any())
                {
                    await _repo.SoftDeleteInspectionsBulk(inspectionIds, orgId).ConfigureAwait(false);
                }
                await _repo.SoftDeleteInspectionType(orgId, inspectionTypeId).ConfigureAwait(false);
                await LogAuditAsync(inspectionTypeId, AuditLogEntityType.InspectionType, AuditLogChangeType.Deleted, new { Name = existing.InspectionTypeName }, null).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Message = "Inspection type deleted successfully.";
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        #endregion

        #region Helpers

        private async Task<InspectionResponseDBO> LoadInspectionAsync(int orgId, int inspectionId)
        {
            // Returns null for a missing or inactive inspection, so callers treat both the same
            // way.
            var inspection = await _repo.GetInspectionByOrgIdInspectionId(orgId, inspectionId).ConfigureAwait(false);
            if (inspection == null || inspection.Status != RecordStatus.Active)
            {
                return null;
            }
            // When the repo gave no parsed checks, the raw ConfigChecks or else a separate checks
            // query is parsed; blank text leaves ConfigChecksJson null, and invalid JSON makes
            // JToken.Parse throw.
            if (inspection.ConfigChecksJson == null)
            {
                var checks = inspection.ConfigChecks ?? _repo.GetInspectionChecks(inspectionId);
                inspection.ConfigChecksJson = string.IsNullOrWhiteSpace(checks) ? null : JToken.Parse(checks);
            }
            // Adds the assignee ids, the reminders, the inspection's own attachments and the
            // documents attached to its type.
            inspection.AssignedToUsers = (await _repo.GetInspectionAssignees(inspectionId).ConfigureAwait(false)).Select(a => a.AssignedToUserId).ToList();
            inspection.RemindersConfig = _repo.GetInspectionRemindersByInspectionId(inspectionId);
            inspection.InspectionAttachments = _repo.GetAttachments(EntityType.Inspections, inspectionId);
            inspection.InspectionTypeAttachments = _repo.GetAttachments(EntityType.InspectionTypeAssociatedDocuments, inspection.InspectionTypeId);
            return inspection;
        }

        private InspectionFilterDBO WithUserSites(int orgId, InspectionFilterDBO filter)
        {
            // With no site filter the list covers the sites the current user can access.
            if (filter.SiteId == null || !filter.SiteId.Any())
            {
                filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, UserId);
            }
            // Mutates and returns the same filter instance, so callers that ignore the return
            // value still get the sites and the user id.
            filter.CurrentUserId = UserId;
            return filter;
        }

        private async Task SaveNotificationUsersAsync(int orgId, int inspectionTypeId, List<int> userIds)
        {
            // Opens _conn for the transaction, so the connection must be closed on entry; the
            // finally block closes it even when the delete or insert throws.
            _conn.Open();
            try
            {
                using (var transaction = _conn.BeginTransaction())
                {
                    // The old list is deleted before the new one is inserted in the same
                    // transaction, so the stored users always equal the given list, or none for
                    // null or empty.
                    await _repo.DeleteInspectionTypeNotificationUserIds(inspectionTypeId, orgId, transaction).ConfigureAwait(false);
                    if (userIds != null && userIds.Any())
                    {
                        await _repo.InsertInspectionTypeNotificationUserIds(userIds, inspectionTypeId, orgId, transaction).ConfigureAwait(false);
                    }
                    transaction.Commit();
                }
            }
            finally
            {
                _conn.Close();
            }
        }

        /// <summary>
        /// One reminder row per configured reminder, and one status row per reminded user, due the
        /// reminder's days/hours/minutes before the inspection's due date.
        /// </summary>
        private async Task SaveRemindersAsync(InspectionDBO inspection, List<InspectionReminderDBO> reminders)
        {
            // Changes the passed reminder objects in place; null reminders save nothing.
            foreach (var reminder in reminders ?? new List<InspectionReminderDBO>())
            {
                reminder.OrganisationId = inspection.OrganisationId;
                reminder.InspectionId = inspection.Id;
                reminder.InspectionUid = inspection.Uid;
                // The recipient ids are stored as JSON text, e.g. users 4 and 7 give "[4,7]", and
                // null gives "[]".
                reminder.UserIdRaw = JsonConvert.SerializeObject(reminder.UserId ?? new List<int>());
                reminder.CreatedBy = UserId;
                reminder.CreatedOn = DateTime.UtcNow;
                reminder.Status = true;
                int reminderId = await _repo.InsertInspectionReminder(reminder).ConfigureAwait(false);
                // Without a due date the reminder row exists but has no per-user triggers.
                if (inspection.DueDate == null) continue;
                // The offsets are subtracted from the due date, e.g. a due date at 10:00 with Days
                // 1, Hours 2, Minutes 30 triggers at 07:30 the previous day.
                var trigger = inspection.DueDate.Value.AddDays(-reminder.Days).AddHours(-reminder.Hours).AddMinutes(-reminder.Minutes);
                // One Pending status row per recipient, all sharing the reminder's trigger time.
                foreach (var userId in reminder.UserId ?? new List<int>())
                {
                    await _repo.InsertInspectionReminderStatus(new InspectionReminderStatusDBO
                    {
                        OrganisationId = inspection.OrganisationId, ReminderId = reminderId, InspectionId = inspection.Id, UserId = userId,
                        ReminderStatus = (int)ReminderStatus.Pending, ReminderTriggerDate = trigger
                    }).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The UID in the organisation's InspectionUIDFormatOptions form, its serial one more than
        /// the highest among the organisation's inspection UIDs of the same prefix.
        /// </summary>
        private async Task<string> GenerateInspectionUidAsync(int orgId, InspectionShortCodesDTO shortCodes)
        {
            // Reads the organisation's preferences through its own connection; PageFlags is a JSON
            // array of objects, and the entry holding InspectionUIDFormatOptions defines the
            // format.
            var preferences = await new OrganisationRepo(_connectionString).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences?.PageFlags ?? "[]") ?? new List<Dictionary<string, object>>();
            var setting = pageFlags.FirstOrDefault(p => p.ContainsKey("InspectionUIDFormatOptions"));
            var options = (setting?["InspectionUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            // Without configured attributes no UID can be built, so creation fails and the
            // transaction is not committed.
            if (options?.Attributes == null || !options.Attributes.Any())
                throw new InvalidOperationException("Inspection UID format options not found.");

            // The separator defaults to "/" when not set.
            string separator = options.Separator ?? "/";
            var optional = options.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attribute in options.Attributes)
            {
                // An optional SiteShortCode is left out when the site has no short code, instead
                // of adding an empty part.
                if (optional.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes?.SiteShortCode))
                    continue;
                switch (attribute)
                {
                    // The serial is always appended last (see below), whatever this attribute's
                    // position in the list.
                    case "FiveDigitSerialNumber": break;
                    case "OrganisationShortCode": parts.Add(options.OrganisationShortCodeValue ?? shortCodes?.OrganisationShortCode); break;
                    case "SiteShortCode": parts.Add(shortCodes?.SiteShortCode); break;
                    case "InspectionTypeShortCode": parts.Add(shortCodes?.InspectionTypeShortCode); break;
                    // Adds the last two digits of the current UTC year.
                    case "CurrentYear": parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); break;
                    case "CustomPrefix": parts.Add(options.CustomPrefixValue); break;
                    case "I_SSC": parts.Add("I"); break;
                    // An attribute not handled here stops UID generation with an exception.
                    default: throw new InvalidOperationException($"Unknown inspection UID attribute: {attribute}");
                }
            }
            // Example: parts "ACM" and "FSC" with "/" give the prefix "ACM/FSC/".
            string prefix = string.Join(separator, parts) + separator;
            var existing = await _repo.GetExistingInspectionUids(orgId).ConfigureAwait(false);
            // Takes the highest number after the prefix across the organisation's UIDs, e.g.
            // "ACM/FSC/00007" and "ACM/FSC/00012" give 13; a suffix that is not a number counts as
            // 0, and no match gives 1.
            int next = existing.Where(u => u != null && u.StartsWith(prefix))
                .Select(u => int.TryParse(u.Substring(prefix.Length), out int n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            // Zero-padded to five digits, e.g. 13 becomes "00013"; numbers above 99999 simply get
            // more digits.
            parts.Add(next.ToString("D5"));
            return string.Join(separator, parts);
        }

        private static string GenerateShortCode(string name)
        {
            // Splits on spaces only, with empty pieces dropped, so "  Fire   Safety " gives the
            // two words "Fire" and "Safety".
            var words = (name ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Upper-cased initials of at most three words, e.g. "fire safety check list" gives
            // "FSC".
            var code = string.Concat(words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
            while (code.Length < 3 && code.Length > 0) code += code[code.Length - 1];
            return code;
        }

        /// <summary>
        /// Saves the current request's files against the entity; null (with the error set on the
        /// response) when a file is not of a known type.
        /// </summary>
        private BaseResponse SaveRequestFiles(BaseResponse response, int orgId, EntityType entityType, int entityId)
        {
            // Three outcomes: null with a 400 set on the response when a file type is unknown, the
            // response with Success and the entity's attachments, or the response with an Error
            // after an exception.
            try
            {
                var files = new List<InspectionAttachmentDBO>();
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var file = SaveFile(orgId, HttpContext.Current.Request.Files[i]);
                    if (file == null)
                    {
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        Error(response, 400, "Invalid file.");
                        // Nothing is inserted for the batch when any file is rejected, but files
                        // saved earlier in the loop are left in storage.
                        return null;
                    }
                    file.EntityType = entityType;
                    file.EntityId = entityId;
                    files.Add(file);
                }
                // All rows go in one call after every file is saved; with no files, the existing
                // attachments are still returned.
                _repo.InsertAttachments(files);
                response.Status = ResponseStatus.Success;
                response.Data = _repo.GetAttachments(entityType, entityId);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        private InspectionAttachmentDBO SaveFile(int orgId, HttpPostedFile posted)
        {
            var attachment = AttachmentsHelper.ConvertToAttachment(posted);
            // A null conversion or an unknown extension gives no attachment type, so the file is
            // rejected.
            var attachmentType = attachment == null ? null : AttachmentsHelper.GetFileAttachmentType(AttachmentsHelper.GetFileExtension(attachment.FileName));
            if (attachmentType == null)
            {
                return null;
            }
            // The file is stored under INSPECTION_ATTACHMENTS_FOLDER for the organisation;
            // AttachmentTypeName holds the enum name of the detected type.
            return new InspectionAttachmentDBO
            {
                AttachmentTypeName = attachmentType.Value.ToString(),
                Path = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings["INSPECTION_ATTACHMENTS_FOLDER"], orgId),
                FileName = attachment.FileName,
                Created = DateTime.UtcNow,
                CreatedBy = UserId
            };
        }

        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            // The caller's name is looked up through its own connection, so this works whether or
            // not _conn is open.
            var user = new AuditLogUser(UserId, new UsersRepo(_connectionString).GetUserNameById(UserId));
            await new AuditLogHelper().LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared wrapper for read endpoints: the delegate's result becomes Data with Success, and
        /// any exception becomes an Error with its message.
        /// </summary>
        private async Task<BaseResponse> Run(Func<Task<object>> read)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await read().ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Sets the status, HTTP code and message and returns the same object, so callers can write
        /// return Error(...).
        /// </summary>
        private static BaseResponse Error(BaseResponse response, int httpStatusCode, string message)
        {
            response.Status = ResponseStatus.Error;
            response.HttpStatusCode = httpStatusCode;
            response.Message = message;
            return response;
        }

        /// <summary>
        /// Leaves HttpStatusCode as it was and uses the exception's message as the response
        /// message; the exception is logged.
        /// </summary>
        private void SetError(BaseResponse response, Exception ex)
        {
            response.Status = ResponseStatus.Error;
            response.Message = ex.Message;
            LogError(ex);
        }

        #endregion
    }
}
