/*
 * Creates, updates, reads, lists, exports and soft-deletes hazard prediction training records for
 * an organisation. Each record sits at a site and in a category, and the category's workflow sets
 * the record's state. Create and update check the site and category, then get a start state or a
 * transition from WorkflowRecordHelper. They write the record, its checks row and its module
 * associations in one transaction on the shared connection, and queue workflow notifications only
 * after commit. Details, list and export attach associated module records, and list and export
 * both go through GetListAsync. Every public method catches exceptions, logs them and returns a
 * BaseResponse instead of throwing.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.KikenYochiTraining;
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
    /// Business logic of the Kiken Yochi Training (hazard prediction training) module: records of
    /// a category at a site whose state follows the category's workflow, with their checks.
    /// </summary>
    public class KikenYochiTrainingBll : BaseBLL
    {
        /// <summary>
        /// Used to look up the module id by name through TaltetorRepo and passed to the QR code
        /// helper, so it must equal the module name stored for this module.
        /// </summary>
        private const string ModuleName = "Kiken Yochi Training";

        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for UsersRepo and the association helper, which take a connection string rather
        /// than the shared connection.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by _repo and by the repos each method builds on it. Create and update open it
        /// just before beginning their transaction and close it in finally if it is still open.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly KikenYochiTrainingRepo _repo;

        public KikenYochiTrainingBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new KikenYochiTrainingRepo(_conn);
        }

        /// <summary>
        /// Returns Success with the new id and UID in Data, Error for a missing payload, unknown
        /// site, unknown category or failed insert, and Fail with the helper's message when the
        /// workflow cannot start or associations cannot be synced.
        /// </summary>
        public async Task<BaseResponse> CreateKikenYochiTrainingAsync(int orgId, CreateKikenYochiTrainingRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Read before the first await. The continuations use ConfigureAwait(false) and may run
            // without the request's HttpContext.Current. The value is null when there is no
            // current context or no referrer.
            string returnUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Resolves the id under which categories, workflow and associations for this
                // module are configured; every later lookup in this method is scoped by it.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (site == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // The category must belong to this organisation and this module; the same check
                // runs on update, so a record can never be moved to a category of another module.
                if (!await _repo.IsValidKikenYochiTrainingCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                // Resolves the workflow's initial state for the category and trigger. Its
                // StateName, StateTypeId, RecordedAction and Notifications feed the insert, the
                // checks row and the notifications after commit. On Error nothing has been written
                // yet, so no rollback is needed.
                var start = await WorkflowRecordHelper.StartAsync(_conn, orgId, moduleId, request.CategoryId, request.StartTrigger, userId).ConfigureAwait(false);
                if (start.Error != null)
                {
                    response.Message = start.Error;
                    return response;
                }

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                string typeShortCode = await _repo.GetKikenYochiTrainingCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                // Builds the UID from the organisation's format options for this module, the site,
                // the category's short code and the UIDs that already exist. All of this is read
                // outside the transaction.
                string uid = await WorkflowRecordHelper.GenerateUidAsync(_conn, orgId, "KikenYochiTrainingUIDFormatOptions", "KikenYochiTrainingTypeShortCode",
                    organisation, site, typeShortCode, await _repo.GetExistingKikenYochiTrainingUidsAsync(orgId).ConfigureAwait(false)).ConfigureAwait(false);

                DateTime utcNow = DateTime.UtcNow;
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);

                // The connection is opened here, after all reads, so the transaction covers only
                // the writes below.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                int id = await _repo.InsertKikenYochiTrainingAsync(new KikenYochiTrainingDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    KikenYochiTrainingState = start.Result.StateName,
                    KikenYochiTrainingStateTypeId = start.Result.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = (int)RecordStatus.Active
                }, transaction).ConfigureAwait(false);
                // An id of zero or less means no row was created. The rollback undoes nothing
                // written so far but releases the transaction before the early return.
                if (id <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to create Kiken Yochi Training.";
                    return response;
                }

                // The checks row is written only when checks were sent, so a record created
                // without checks has no checks row. Update later inserts one if needed.
                if (request.Checks != null)
                {
                    string subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Runs after the insert because the deep link path needs the new id. It also
                    // runs before serialization, so any change it makes to the checks is captured
                    // in the stored JSON.
                    new Utils().UpdateQrCodePath(request.Checks, ModuleName, id, $"/#/kiken-yochi-training/edit/{id}?dlType=viewRecord&orgId={orgId}", subDomain, returnUrl);

                    // Stores the checks three ways: as raw JSON, as an action log started with the
                    // initial state and its recorded action, and as a list page summary. A
                    // transition history entry with the "Create" trigger is stored alongside them.
                    await _repo.InsertKikenYochiTrainingChecksAsync(new KikenYochiTrainingChecksDbo
                    {
                        KikenYochiTrainingId = id,
                        OrganisationId = orgId,
                        Checks = JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = WorkflowRecordHelper.AppendAction(null, request.Checks, null, userId, user?.DisplayName, start.Result.StateName, start.Result.RecordedAction, utcNow),
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        TransitionHistory = WorkflowRecordHelper.TransitionHistory(start.Result.StateName, start.Result.StateTypeId, "Create", userId, user?.DisplayName, utcNow),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active
                    }, transaction).ConfigureAwait(false);
                }

                // Runs even when Checks is null and inside the same transaction, so a failed sync
                // also discards the record and checks rows.
                if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, id, request.CategoryId, request.Checks, userId, false).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                // Notifications are queued only after commit, so no notification goes out for a
                // record that was rolled back.
                transaction.Commit();

                // On create the record's creator is the current user, so userId is passed where
                // update passes the original creator. There is no earlier action log, so null is
                // passed for it.
                WorkflowRecordHelper.QueueTransitionNotifications(start.Result.Notifications, "kiken_yochi_training", userId, null,
                    ContextParams(orgId, id, organisation), null);

                response.Status = ResponseStatus.Success;
                response.Message = "Kiken Yochi Training created successfully.";
                response.Data = new { KikenYochiTrainingId = id, Uid = uid };
            }
            catch (Exception ex)
            {
                // The transaction is null until BeginTransaction runs, so exceptions during
                // validation, workflow start or UID generation skip the rollback.
                transaction?.Rollback();
                LogError(ex, null, "CreateKikenYochiTrainingAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes the connection opened for the transaction on every exit path, including
                // the early returns inside the try block.
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns Success with the id, Error for a missing payload, unknown record, site or
        /// category or a failed update, and otherwise whatever the workflow transition or
        /// association sync left in the response.
        /// </summary>
        public async Task<BaseResponse> UpdateKikenYochiTrainingAsync(int orgId, int kikenYochiTrainingId, UpdateKikenYochiTrainingRequestDto request)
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
                var existing = await _repo.GetKikenYochiTrainingByIdRecordAsync(orgId, kikenYochiTrainingId).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Kiken Yochi Training not found.";
                    return response;
                }

                // Site and category are checked again on every update because the request may move
                // the record to a different site or category.
                if (new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                if (!await _repo.IsValidKikenYochiTrainingCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                // Loaded before the transition because the helper takes the existing action log.
                // The same row later decides between updating and inserting the checks.
                var existingChecks = await _repo.GetKikenYochiTrainingChecksAsync(kikenYochiTrainingId).ConfigureAwait(false);
                // The response object is handed to the helper. When IsSuccess is false it is
                // returned as it stands, still Fail unless the helper changed it.
                var transition = await WorkflowRecordHelper.TransitionAsync(_conn, orgId, moduleId, existing.Id, existing.KikenYochiTrainingState, existing.CreatedBy,
                    request.CategoryId, request.Trigger, request.Comments, existingChecks?.ActionChecks, request.ActorContext, userId, response).ConfigureAwait(false);
                if (!transition.IsSuccess)
                    return response;
                // A state change without a state type id cannot be stored, because the column is
                // filled from NewStateTypeId.Value below.
                if (transition.IsEntityStateChanged && !transition.NewStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                DateTime utcNow = DateTime.UtcNow;
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);
                // The state is changed only when the transition moved the entity. Site, category
                // and audit fields are overwritten on every update.
                if (transition.IsEntityStateChanged)
                {
                    existing.KikenYochiTrainingState = transition.NewState;
                    existing.KikenYochiTrainingStateTypeId = transition.NewStateTypeId.Value;
                }
                existing.SiteId = request.SiteId;
                existing.CategoryId = request.CategoryId;
                existing.ModifiedOn = utcNow;
                existing.ModifiedBy = userId;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // A return of zero or less means no row was updated, so the transaction is rolled
                // back before any checks or associations are written.
                if (await _repo.UpdateKikenYochiTrainingAsync(existing, transaction).ConfigureAwait(false) <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to update Kiken Yochi Training.";
                    return response;
                }

                if (request.Checks != null)
                {
                    // Built after the state fields were reassigned, so the action log and history
                    // entry record the state the record is moving into. For example, a transition
                    // into a review state is logged with that new state and request.Trigger.
                    var checksDbo = new KikenYochiTrainingChecksDbo
                    {
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        OrganisationId = orgId,
                        Checks = JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = WorkflowRecordHelper.AppendAction(existingChecks?.ActionChecks, request.Checks, request.ActorContext, userId, user?.DisplayName,
                            existing.KikenYochiTrainingState, transition.RecordedAction, utcNow),
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        TransitionHistory = WorkflowRecordHelper.TransitionHistory(existing.KikenYochiTrainingState, existing.KikenYochiTrainingStateTypeId, request.Trigger, userId, user?.DisplayName, utcNow),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active
                    };
                    // Updates the existing checks row, or inserts one when the record was created
                    // without checks. When the request has no checks, the stored row is left as it
                    // was.
                    if (existingChecks != null)
                        await _repo.UpdateKikenYochiTrainingChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                    else
                        await _repo.InsertKikenYochiTrainingChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // The final true, against false on create, is the only difference from the create
                // call.
                if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, kikenYochiTrainingId, request.CategoryId, request.Checks, userId, true).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                transaction.Commit();

                // Read after commit, only for the email footer in the notification parameters.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // Notifications go to the context of the original creator and the action log as it
                // was before this update, together with the actor context from the request.
                WorkflowRecordHelper.QueueTransitionNotifications(transition.Notifications, "kiken_yochi_training", existing.CreatedBy, existingChecks?.ActionChecks,
                    ContextParams(orgId, kikenYochiTrainingId, organisation), request.ActorContext);

                response.Status = ResponseStatus.Success;
                response.Message = "Kiken Yochi Training updated successfully.";
                response.Data = new { KikenYochiTrainingId = kikenYochiTrainingId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateKikenYochiTrainingAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        public async Task<BaseResponse> GetKikenYochiTrainingDetailsByIdAsync(int orgId, int kikenYochiTrainingId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The repo lookup is scoped by orgId, so an id from another organisation reads as
                // not found.
                var result = await _repo.GetKikenYochiTrainingDetailsByIdAsync(orgId, kikenYochiTrainingId).ConfigureAwait(false);
                if (result == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Kiken Yochi Training not found.";
                    return response;
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                // Uses the same list lookup as GetListAsync with a single id. A record with no
                // associations gets an empty list rather than null.
                var associated = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, new List<int> { result.Id }, true).ConfigureAwait(false);
                result.AssociatedModules = associated.TryGetValue(result.Id, out var modules) ? modules : new List<AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetKikenYochiTrainingDetailsByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> GetAllKikenYochiTraining(int orgId, KikenYochiTrainingFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Paged, so the filter's page number and limit apply; the total record count is
                // returned alongside the page.
                var result = await GetListAsync(orgId, filter, true).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = new { result.KikenYochiTrainingList, result.TotalRecords };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllKikenYochiTraining");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> ExportKikenYochiTrainingsAsync(int orgId, KikenYochiTrainingFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Not paged, so GetListAsync clears the page fields and every matching record is
                // exported.
                var result = await GetListAsync(orgId, filter, false).ConfigureAwait(false);
                // An empty result returns Fail with a message instead of producing an empty file.
                if (result?.KikenYochiTrainingList == null || !result.KikenYochiTrainingList.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                // The file name timestamp and both date columns are shown in the organisation's
                // time zone. The name's date format comes from app settings.
                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                DateTime orgDateTime = DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string fileName = "TELMEVO_KikenYochiTraining_" + orgDateTime.ToString(System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]);

                DataTable table = new DataTable("KikenYochiTraining");
                // Seven text columns; each row below supplies its values in this same order, with
                // null text fields written as empty strings.
                foreach (var column in new[] { "UID", "Created On", "Modified On", "Site", "Category", "Initiated by", "Status" })
                    table.Columns.Add(column);
                foreach (var item in result.KikenYochiTrainingList)
                {
                    // CreatedOn and ModifiedOn are converted from UTC to organisation time before
                    // formatting.
                    table.Rows.Add(item.Uid ?? string.Empty,
                        DAL.Helpers.TimeConverter.LocalTime(item.CreatedOn, timeZone).ToString("dd-MMM-yyyy hh:mm tt"),
                        DAL.Helpers.TimeConverter.LocalTime(item.ModifiedOn, timeZone).ToString("dd-MMM-yyyy hh:mm tt"),
                        item.SiteName ?? string.Empty, item.CategoryName ?? string.Empty, item.InitiatedByName ?? string.Empty,
                        item.KikenYochiTrainingStatusName ?? string.Empty);
                }

                response.Status = ResponseStatus.Success;
                // Only the path of the written file is returned; the file is written by
                // WorkflowRecordHelper.ExportExcel.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = WorkflowRecordHelper.ExportExcel("RISK_ASSESSMENT_EXPORT_CSV_FOLDER", fileName, table) }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportKikenYochiTrainingsAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> DeleteKikenYochiTrainingAsync(int orgId, int kikenYochiTrainingId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int userId = _currentUserDetails.CurentUserId;
                // A false result from the soft delete means no matching record for this
                // organisation. In that case the checks are left untouched.
                if (!await _repo.SoftDeleteKikenYochiTrainingAsync(orgId, kikenYochiTrainingId, userId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Kiken Yochi Training not found.";
                    return response;
                }
                // The checks rows are soft-deleted after the record, by record id only, and the
                // outcome of this call does not change the response.
                await _repo.SoftDeleteKikenYochiTrainingChecksByKikenYochiTrainingIdAsync(kikenYochiTrainingId, userId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Kiken Yochi Training deleted successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteKikenYochiTrainingAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// The records the filter selects among the sites and categories the user can reach; the
        /// export takes every page.
        /// </summary>
        private async Task<KikenYochiTrainingListResponseDto> GetListAsync(int orgId, KikenYochiTrainingFilterParamDto filter, bool paged)
        {
            // A null filter becomes an empty one. The filter object is changed in place, so the
            // caller's instance carries the resolved sites, categories and paging afterwards.
            filter = filter ?? new KikenYochiTrainingFilterParamDto();
            int userId = _currentUserDetails.CurentUserId;
            if (!paged)
            {
                // Clearing both page fields gives the export every row.
                filter.PageNumber = null;
                filter.PageLimit = null;
            }
            else if (filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
            {
                // Clamps the page number to at least 1 when a positive limit is set. For example,
                // a missing or zero page number becomes 1, and 3 stays 3. With no positive limit
                // the page number is left as sent.
                filter.PageNumber = Math.Max(filter.PageNumber.GetValueOrDefault(1), 1);
            }

            // Without explicit sites, the user's accessible sites become the filter. Explicit
            // sites are passed through as sent.
            if (filter.SiteIds == null || !filter.SiteIds.Any())
                filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, userId);

            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
            // The requested category ids are replaced by the result of
            // ResolveAccessibleModuleTypeIds for this user and module.
            filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, userId, orgId, moduleId, filter.CategoryIds);
            if (filter.ShowPendingWithMe)
            {
                var pendingWithMeIds = _repo.GetPendingWithMeKikenYochiTrainingIds(orgId, moduleId, userId);
                // When nothing is pending, the list holds only -1, which no record id matches
                // because created ids are above zero. This keeps the pending filter applied
                // instead of leaving it empty.
                filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
            }

            var result = await _repo.GetAllKikenYochiTrainingAsync(orgId, filter).ConfigureAwait(false);
            if (result?.KikenYochiTrainingList != null && result.KikenYochiTrainingList.Any())
            {
                // Fetches associated modules for all listed ids in one call rather than once per
                // record.
                var associated = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId,
                    result.KikenYochiTrainingList.Select(x => x.Id).ToList(), true).ConfigureAwait(false);
                foreach (var item in result.KikenYochiTrainingList)
                {
                    item.AssociatedModules = associated.TryGetValue(item.Id, out var modules) ? modules : new List<AssociatedModuleRecordDto>();
                    // The action log and list page checks arrive as JSON strings and are replaced
                    // by their parsed forms. Values that are not strings are left as they are.
                    if (item.ActionChecks is string actionChecks)
                        item.ActionChecks = ActionChecksHelper.ParseForResponse(actionChecks);
                    if (item.ListPageChecks is string listPageChecks)
                        item.ListPageChecks = ListPageChecksHelper.ParseForResponse(listPageChecks);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the parameters passed with queued notifications: the record id, the organisation
        /// id and the email footer from the organisation's additional settings. A null organisation
        /// is passed on to Utils.GetValueFromAdditionalSettings as a null settings value.
        /// </summary>
        private static Dictionary<string, string> ContextParams(int orgId, int id, OrganisationDBO organisation)
        {
            return new Dictionary<string, string>
            {
                { "kikenYochiTrainingId", id.ToString() },
                { "orgId", orgId.ToString() },
                { "emailFooter", Utils.GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter") }
            };
        }
    }
}
