/*
 * Creates, updates, reads, lists, exports and soft-deletes Inspection V2 records, and creates
 * scheduled occurrences of them, each returning a BaseResponse that starts at Fail and ends as
 * Error or Success. The write paths resolve the module id by name and check the site and category.
 * They then ask WorkflowRecordHelper for a starting state or a transition. Only after that do they
 * open the shared connection and write the record, its checks row and its module associations in
 * one transaction. Notifications are queued only after the commit. Listing and spreadsheet export
 * share GetListAsync, which fills in accessible sites and categories and parses the JSON columns
 * for the response.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.InspectionV2;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic of the Inspection V2 module: records of
    /// a category at a site whose state follows the category's workflow, with their checks.
    /// </summary>
    public class InspectionV2Bll : BaseBLL
    {
        /// <summary>
        /// The module id is looked up by this name through TaltetorRepo, and the name is also
        /// passed as the module to Utils.UpdateQrCodePath; every method that needs the module id
        /// resolves it again on each call.
        /// </summary>
        private const string ModuleName = "Inspection V2";

        /// <summary>
        /// Supplies CurentUserId, the acting user for direct creates, updates, deletes and list
        /// access filtering.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for UsersRepo, ModuleAssociationHelper list lookups and
        /// ResolveAccessibleModuleTypeIds, which take the string rather than the shared connection.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by _repo and every repository or helper given _conn; the write methods open it
        /// only around their transaction and close it in finally, so it is closed between calls.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly InspectionV2Repo _repo;

        /// <summary>
        /// Builds the connection and repository once per instance, so all methods of one instance
        /// share _conn; the connection is not opened here.
        /// </summary>
        public InspectionV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new InspectionV2Repo(_conn);
        }

        public Task<BaseResponse> CreateInspectionV2Async(int orgId, CreateInspectionV2RequestDto request)
        {
            // The signed-in user becomes both creator and modifier of the new record.
            return CreateAsync(orgId, request, _currentUserDetails.CurentUserId);
        }

        /// <summary>
        /// Creates the record on behalf of userId (the signed-in user, or for a scheduled occurrence,
        /// which the timer engine asks for without signing in, the scheduled inspection's creator).
        /// </summary>
        private async Task<BaseResponse> CreateAsync(int orgId, CreateInspectionV2RequestDto request, int userId)
        {
            // Guard failures below set Error, while a failed workflow start or association sync
            // leaves the status at Fail with only a message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Read before the first await, because HttpContext.Current belongs to the request
            // thread and continuations after ConfigureAwait(false) may run without it; it is null
            // when there is no context or no referrer.
            string returnUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id feeds the category check, the workflow start, the short code
                // lookup and the association sync.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                // The lookup is keyed by orgId as well as the site id, so a site id from another
                // organisation is rejected the same way as a missing one.
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (site == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                if (!await _repo.IsValidInspectionCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                // The start yields the initial state name, its state type id, the recorded action
                // and the notifications; an Error string returns before anything has been written.
                var start = await WorkflowRecordHelper.StartAsync(_conn, orgId, moduleId, request.CategoryId, request.StartTrigger, userId).ConfigureAwait(false);
                if (start.Error != null)
                {
                    response.Message = start.Error;
                    return response;
                }

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                string typeShortCode = await _repo.GetInspectionCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                // The uid is built from the organisation, the site and the category short code,
                // using the named format option and short code settings, and the helper also
                // receives every existing uid of the organisation.
                string uid = await WorkflowRecordHelper.GenerateUidAsync(_conn, orgId, "InspectionUIDFormatOptions", "InspectionTypeShortCode",
                    organisation, site, typeShortCode, await _repo.GetExistingInspectionV2UidsAsync(orgId).ConfigureAwait(false)).ConfigureAwait(false);

                // One timestamp serves the created and modified times of both rows and the action
                // and transition entries, so they all match exactly.
                DateTime utcNow = DateTime.UtcNow;
                // Only the display name is used, for the action and transition entries; a null
                // user gives a null name instead of failing.
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);

                // All lookups above run before this point; from here the record, checks and
                // associations commit or roll back together, and finally closes the connection on
                // every path.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // StateTypeId.Value throws if the start gave no state type; the transaction
                // already exists then, so the catch rolls it back and reports an unexpected error.
                int id = await _repo.InsertInspectionV2Async(new InspectionV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    InspectionState = start.Result.StateName,
                    InspectionStateTypeId = start.Result.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active
                }, transaction).ConfigureAwait(false);
                // A non-positive id means no row was inserted, so the checks and associations are
                // skipped and the transaction is rolled back.
                if (id <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to create Inspection V2.";
                    return response;
                }

                // Without checks no checks row is written, but associations are still synced below
                // with null checks.
                if (request.Checks != null)
                {
                    string subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Receives the new id and a link to the record's view page built from id and
                    // orgId, plus the subdomain and the referrer; it runs before serialisation, so
                    // any change it makes to request.Checks is what gets stored.
                    new Utils().UpdateQrCodePath(request.Checks, ModuleName, id, $"/#/inspection-v2/edit/{id}?dlType=viewRecord&orgId={orgId}", subDomain, returnUrl);

                    // The checks row holds the raw checks JSON, a first action entry (AppendAction
                    // on a null history), a list-page projection of the checks, and a transition
                    // history whose first entry is Create at the start state.
                    await _repo.InsertInspectionV2ChecksAsync(new InspectionV2ChecksDbo
                    {
                        InspectionId = id,
                        OrganisationId = orgId,
                        Checks = JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = WorkflowRecordHelper.AppendAction(null, request.Checks, request.ActorContext, userId, user?.DisplayName, start.Result.StateName, start.Result.RecordedAction, utcNow),
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        TransitionHistory = WorkflowRecordHelper.TransitionHistory(start.Result.StateName, start.Result.StateTypeId, "Create", userId, user?.DisplayName, utcNow),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active
                    }, transaction).ConfigureAwait(false);
                }

                // Create passes false here where update passes true; a failed sync rolls back the
                // record and checks inserted above.
                if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, id, request.CategoryId, request.Checks, userId, false).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                // Commit precedes the notifications, so they are queued only for a record that was
                // saved.
                transaction.Commit();

                // The creating user is passed as the record's creator and there is no earlier
                // action history; ContextParams adds the record id, orgId and email footer.
                WorkflowRecordHelper.QueueTransitionNotifications(start.Result.Notifications, "inspection_v2", userId, null,
                    ContextParams(orgId, id, organisation), request.ActorContext);

                response.Status = ResponseStatus.Success;
                response.Message = "Inspection V2 created successfully.";
                // The caller gets both the numeric id and the generated uid.
                response.Data = new { InspectionId = id, Uid = uid };
            }
            catch (Exception ex)
            {
                // Rollback only applies when the failure came after BeginTransaction; an earlier
                // failure leaves transaction null.
                transaction?.Rollback();
                LogError(ex, null, "CreateInspectionV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Runs on every exit, including the early returns after a rollback, so the shared
                // connection is never left open.
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// A new occurrence of a scheduled inspection: a record at the inspection's site and of its
        /// category, with a copy of its checks, whose workflow starts on the request's trigger.
        /// </summary>
        public async Task<BaseResponse> CreateScheduledOccurrenceAsync(int orgId, int inspectionId, CreateScheduledInspectionV2RequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The source must belong to orgId; if it is missing, an Error is returned before
                // anything is created.
                var source = await _repo.GetInspectionV2RecordByIdAsync(orgId, inspectionId).ConfigureAwait(false);
                if (source == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Inspection V2 not found.";
                    return response;
                }

                // Checks are read by inspection id alone; a missing row or an empty or whitespace
                // checks column gives a new record with no checks row.
                var sourceChecks = await _repo.GetInspectionChecksAsync(inspectionId).ConfigureAwait(false);
                // The copy is created for the source's creator rather than the current user; a
                // null request only means no start trigger or actor context, and CreateAsync's own
                // response is returned as it is.
                return await CreateAsync(orgId, new CreateInspectionV2RequestDto
                {
                    SiteId = source.SiteId,
                    CategoryId = source.CategoryId,
                    Checks = string.IsNullOrWhiteSpace(sourceChecks?.Checks) ? null : Newtonsoft.Json.Linq.JToken.Parse(sourceChecks.Checks),
                    StartTrigger = request?.StartTrigger,
                    ActorContext = request?.ActorContext
                }, source.CreatedBy).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only failures in the source lookups or in JSON parsing reach here, since
                // CreateAsync catches its own.
                LogError(ex, null, "CreateScheduledOccurrenceAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> UpdateInspectionV2ByIdAsync(int orgId, int inspectionId, UpdateInspectionV2RequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                // The stored record supplies the current state and creator for the transition, and
                // is then changed in place and written back.
                var existing = await _repo.GetInspectionV2RecordByIdAsync(orgId, inspectionId).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Inspection V2 not found.";
                    return response;
                }

                if (new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                if (!await _repo.IsValidInspectionCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                // The update acts as the signed-in user; the record's creator is passed separately
                // to the transition and the notifications.
                int userId = _currentUserDetails.CurentUserId;
                // Loaded before the transition because its action history feeds the transition,
                // the new action entry and the notifications, and its presence decides between
                // update and insert below.
                var existingChecks = await _repo.GetInspectionChecksAsync(inspectionId).ConfigureAwait(false);
                // TransitionAsync receives the response object and writes its own failure details
                // into it, so an unsuccessful transition returns response without changing it
                // here.
                var transition = await WorkflowRecordHelper.TransitionAsync(_conn, orgId, moduleId, existing.Id, existing.InspectionState, existing.CreatedBy,
                    request.CategoryId, request.Trigger, request.Comments, existingChecks?.ActionChecks, request.ActorContext, userId, response).ConfigureAwait(false);
                if (!transition.IsSuccess)
                    return response;
                // A state change without a state type id cannot be stored, because the type id is
                // taken with .Value below, so it is rejected before any write.
                if (transition.IsEntityStateChanged && !transition.NewStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                DateTime utcNow = DateTime.UtcNow;
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);
                // Without a state change the record keeps its state and type, while site, category
                // and modified fields are always overwritten.
                if (transition.IsEntityStateChanged)
                {
                    existing.InspectionState = transition.NewState;
                    existing.InspectionStateTypeId = transition.NewStateTypeId.Value;
                }
                existing.SiteId = request.SiteId;
                existing.CategoryId = request.CategoryId;
                existing.ModifiedOn = utcNow;
                existing.ModifiedBy = userId;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                if (await _repo.UpdateInspectionV2Async(existing, transaction).ConfigureAwait(false) <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to update Inspection V2.";
                    return response;
                }

                // Null checks leave any stored checks row untouched, but associations are still
                // synced with null checks.
                if (request.Checks != null)
                {
                    // Built after the state update, so the action entry and the transition history
                    // record the new state when it changed; for example, a move from Open to
                    // Closed logs Closed with request.Trigger as the trigger.
                    var checksDbo = new InspectionV2ChecksDbo
                    {
                        InspectionId = inspectionId,
                        OrganisationId = orgId,
                        Checks = JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = WorkflowRecordHelper.AppendAction(existingChecks?.ActionChecks, request.Checks, request.ActorContext, userId, user?.DisplayName,
                            existing.InspectionState, transition.RecordedAction, utcNow),
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        TransitionHistory = WorkflowRecordHelper.TransitionHistory(existing.InspectionState, existing.InspectionStateTypeId, request.Trigger, userId, user?.DisplayName, utcNow),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active
                    };
                    // A record created without checks has no row yet, so its first update that
                    // carries checks inserts one.
                    if (existingChecks != null)
                        await _repo.UpdateInspectionV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                    else
                        await _repo.InsertInspectionV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // True marks this call as the update sync, unlike the false passed on create; a
                // failure rolls back the record and checks writes.
                if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, inspectionId, request.CategoryId, request.Checks, userId, true).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                transaction.Commit();

                // Fetched after the commit, and used only for the email footer in ContextParams.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // Notifications use the record's creator and the action history from before this
                // update, since existingChecks was read before the write.
                WorkflowRecordHelper.QueueTransitionNotifications(transition.Notifications, "inspection_v2", existing.CreatedBy, existingChecks?.ActionChecks,
                    ContextParams(orgId, inspectionId, organisation), request.ActorContext);

                response.Status = ResponseStatus.Success;
                response.Message = "Inspection V2 updated successfully.";
                response.Data = new { InspectionId = inspectionId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateInspectionV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        public async Task<BaseResponse> GetInspectionV2ByIdAsync(int orgId, int inspectionId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // This is the full read DTO, distinct from GetInspectionV2RecordByIdAsync that the
                // write paths load.
                var result = await _repo.GetInspectionV2ByIdAsync(orgId, inspectionId).ConfigureAwait(false);
                if (result == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Inspection V2 not found.";
                    return response;
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                // The association lookup takes a list, so the single id is wrapped, and a record
                // without associations gets an empty list rather than null.
                var associated = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, new List<int> { result.Id }, true).ConfigureAwait(false);
                result.AssociatedModules = associated.TryGetValue(result.Id, out var modules) ? modules : new List<AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetInspectionV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> GetInspectionsV2Async(int orgId, InspectionV2FilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Paged mode keeps the caller's page settings; only the list and the total count
                // are sent back.
                var result = await GetListAsync(orgId, filter, true).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = new { result.InspectionList, result.TotalRecords };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllInspectionV2");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> ExportInspectionsV2Async(int orgId, InspectionV2FilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Unpaged mode clears the page settings, so every matching record is exported.
                var result = await GetListAsync(orgId, filter, false).ConfigureAwait(false);
                // An empty result leaves the status at Fail with a message instead of producing an
                // empty file.
                if (result?.InspectionList == null || !result.InspectionList.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                // The organisation's time zone converts both the file name timestamp and each
                // row's dates; the file name's date pattern comes from EXPORTED_FILE_DATE_FORMAT.
                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                DateTime orgDateTime = DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string fileName = "TELMEVO_InspectionV2_" + orgDateTime.ToString(System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]);

                DataTable table = new DataTable("InspectionV2");
                // Rows are added by position, so this column order must match the value order in
                // Rows.Add below.
                foreach (var column in new[] { "UID", "Created On", "Modified On", "Site", "Category", "Initiated by", "Status" })
                    table.Columns.Add(column);
                foreach (var item in result.InspectionList)
                {
                    // Null text fields become empty strings, and both dates use a fixed pattern of
                    // day, abbreviated month, year and 12-hour time with AM or PM.
                    table.Rows.Add(item.Uid ?? string.Empty,
                        DAL.Helpers.TimeConverter.LocalTime(item.CreatedOn, timeZone).ToString("dd-MMM-yyyy hh:mm tt"),
                        DAL.Helpers.TimeConverter.LocalTime(item.ModifiedOn, timeZone).ToString("dd-MMM-yyyy hh:mm tt"),
                        item.SiteName ?? string.Empty, item.CategoryName ?? string.Empty, item.InitiatedByName ?? string.Empty,
                        item.InspectionStatusName ?? string.Empty);
                }

                response.Status = ResponseStatus.Success;
                // The file path returned is whatever WorkflowRecordHelper.ExportExcel gives for
                // the folder setting name, file name and table.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = WorkflowRecordHelper.ExportExcel("INSPECTION_EXPORT_CSV_FOLDER", fileName, table) }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportInspectionsV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// One inspection as a PDF (InspectionV2PDFHelper), uploaded and answered with its path.
        /// </summary>
        public async Task<BaseResponse> ExportInspectionV2PDFAsync(int orgId, int inspectionId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // A missing organisation leaves the status at Fail, unlike a missing inspection,
                // which sets Error.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var inspection = await _repo.GetInspectionV2ByIdAsync(orgId, inspectionId).ConfigureAwait(false);
                if (inspection == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Inspection V2 not found.";
                    return response;
                }

                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                string exportsFolder = System.Configuration.ConfigurationManager.AppSettings["INSPECTION_EXPORT_CSV_FOLDER"] ?? "Exports";
                // The name uses the uid, or the numeric id when there is no uid, with every slash
                // turned into an underscore so the uid adds no folders; a uid of A/B/7 gives
                // ..._A_B_7.pdf. The folder falls back to Exports when the setting is absent.
                string relativePath = System.IO.Path.Combine(exportsFolder, "TELMEVO_Inspection_" + (inspection.Uid ?? inspection.Id.ToString()).Replace('/', '_') + ".pdf");
                // The relative path is mapped under the application root, and its folder is
                // created if it does not exist.
                string filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));

                await InspectionV2PDFHelper.ExportInspectionV2PDFAsync(inspection, organisation.OrganisationBanner, organisation.OrganisationName, filePath, timeZone).ConfigureAwait(false);
                // Success of the helper is judged only by whether the file exists afterwards, not
                // by a return value.
                if (!System.IO.File.Exists(filePath))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to generate PDF.";
                    return response;
                }
                // The local file is passed on under the same relative path that is returned to the
                // caller.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportInspectionV2PDFAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> DeleteInspectionV2ByIdAsync(int orgId, int inspectionId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int userId = _currentUserDetails.CurentUserId;
                // A false result from the record soft delete is reported as not found, and the
                // checks are left untouched.
                if (!await _repo.SoftDeleteInspectionV2ByIdAsync(orgId, inspectionId, userId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Inspection V2 not found.";
                    return response;
                }
                // The checks are soft-deleted by inspection id alone and their result is ignored,
                // so a record without checks still deletes successfully.
                await _repo.SoftDeleteInspectionV2ChecksByInspectionIdAsync(inspectionId, userId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Inspection V2 deleted successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteInspectionV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// The records the filter selects among the sites and categories the user can reach; the
        /// export takes every page.
        /// </summary>
        private async Task<InspectionV2ListResponseDto> GetListAsync(int orgId, InspectionV2FilterParamDto filter, bool paged)
        {
            // The filter is changed in place, so the caller's object keeps the resolved paging,
            // sites and categories afterwards.
            filter = filter ?? new InspectionV2FilterParamDto();
            int userId = _currentUserDetails.CurentUserId;
            if (!paged)
            {
                // Clearing both page values lets the export take every page of the result.
                filter.PageNumber = null;
                filter.PageLimit = null;
            }
            else if (filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
            {
                // With a positive limit, a missing or below-one page number becomes 1; for example
                // PageNumber 0 with PageLimit 20 asks for page 1.
                filter.PageNumber = Math.Max(filter.PageNumber.GetValueOrDefault(1), 1);
            }

            // With no site filter, the list covers every site the user can reach rather than every
            // site of the organisation.
            if (filter.SiteIds == null || !filter.SiteIds.Any())
                filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, userId);

            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
            // The categories always pass through ResolveAccessibleModuleTypeIds, which receives
            // the requested category ids together with the user and module.
            filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, userId, orgId, moduleId, filter.CategoryIds);
            if (filter.ShowPendingWithMe)
            {
                var pendingWithMeIds = _repo.GetPendingWithMeInspectionIds(orgId, moduleId, userId);
                // An empty pending list becomes the single id -1, so the repository never receives
                // an empty id list when the user asked for items pending with them.
                filter.PendingWithMeInspectionIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
            }

            var result = await _repo.GetAllInspectionsV2Async(orgId, filter).ConfigureAwait(false);
            if (result?.InspectionList != null && result.InspectionList.Any())
            {
                // Associations for the whole page are fetched in one call keyed by record id,
                // rather than one call per item.
                var associated = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId,
                    result.InspectionList.Select(x => x.Id).ToList(), true).ConfigureAwait(false);
                foreach (var item in result.InspectionList)
                {
                    item.AssociatedModules = associated.TryGetValue(item.Id, out var modules) ? modules : new List<AssociatedModuleRecordDto>();
                    // Only values that are still strings are replaced by their parsed form; values
                    // of any other type are left as they are.
                    if (item.ActionChecks is string actionChecks)
                        item.ActionChecks = ActionChecksHelper.ParseForResponse(actionChecks);
                    if (item.ListPageChecks is string listPageChecks)
                        item.ListPageChecks = ListPageChecksHelper.ParseForResponse(listPageChecks);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the notification context: the record id, orgId and the emailFooter value from the
        /// organisation's additional settings, with a null organisation passed on as null settings.
        /// </summary>
        private static Dictionary<string, string> ContextParams(int orgId, int id, OrganisationDBO organisation)
        {
            return new Dictionary<string, string>
            {
                { "inspectionId", id.ToString() },
                { "orgId", orgId.ToString() },
                { "emailFooter", Utils.GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter") }
            };
        }
    }
}
