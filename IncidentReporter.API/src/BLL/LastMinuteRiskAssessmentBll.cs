/*
 * Creates, updates, lists, exports and soft-deletes last minute risk assessment records for an
 * organisation, each with an optional checks row holding the submitted checks, an action log,
 * list-page data and transition history. Every public method starts its BaseResponse as Fail,
 * turns it into Success or Error, and after logging replaces any exception with a generic error.
 * Create and update check the site and category, ask WorkflowRecordHelper for the start state or
 * the transition, then write the record, checks and module associations in one transaction on the
 * shared connection, queuing notifications only after the commit. Listing and the spreadsheet
 * export share GetListAsync, which applies the user's access limits and attaches associated
 * records.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment;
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
    /// Business logic of the Last Minute Risk Assessment module: records of
    /// a category at a site whose state follows the category's workflow, with their checks.
    /// </summary>
    public class LastMinuteRiskAssessmentBll : BaseBLL
    {
        /// <summary>
        /// Used both to look up the module id through TaltetorRepo and as the module name handed to
        /// the QR code paths and the PDF, so it must match the name stored for the module.
        /// </summary>
        private const string ModuleName = "Last Minute Risk Assessment";

        /// <summary>
        /// Supplies CurentUserId, the acting user for audit columns, workflow calls and access
        /// filtering.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// One connection shared by _repo and by the other repositories built in the methods; it is
        /// opened only around the write transactions and closed in each writing method's finally
        /// block, while UsersRepo and the association lookups get _connectionString instead.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly LastMinuteRiskAssessmentRepo _repo;

        /// <summary>
        /// Builds the connection and repository once; nothing is opened here.
        /// </summary>
        public LastMinuteRiskAssessmentBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new LastMinuteRiskAssessmentRepo(_conn);
        }

        /// <summary>
        /// Returns Error for a null request, an unknown site or an invalid category, and Fail with
        /// the workflow's message when no start state is found; on success Data holds the new id
        /// and the generated Uid.
        /// </summary>
        public async Task<BaseResponse> CreateLastMinuteRiskAssessmentAsync(int orgId, CreateLastMinuteRiskAssessmentRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Read before the first await, because after a ConfigureAwait(false) continuation
            // HttpContext.Current may be null; it is null outside a web request and only feeds the
            // QR code path update.
            string returnUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Looked up on every call; the id scopes the category check, the workflow, the
                // short code and the associations.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (site == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                if (!await _repo.IsValidLastMinuteRiskAssessmentCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                // StartAsync resolves the first workflow state for the category and trigger; its
                // Result supplies the state name, the state type id, the recorded action and the
                // notifications queued after the commit.
                var start = await WorkflowRecordHelper.StartAsync(_conn, orgId, moduleId, request.CategoryId, request.StartTrigger, userId).ConfigureAwait(false);
                if (start.Error != null)
                {
                    response.Message = start.Error;
                    return response;
                }

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                string typeShortCode = await _repo.GetLastMinuteRiskAssessmentCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                // The helper builds the UID from the keys LastMinuteRiskAssessmentUIDFormatOptions
                // and LastMinuteRiskAssessmentTypeShortCode, the organisation, the site, the
                // category short code and every UID the organisation already has.
                string uid = await WorkflowRecordHelper.GenerateUidAsync(_conn, orgId, "LastMinuteRiskAssessmentUIDFormatOptions", "LastMinuteRiskAssessmentTypeShortCode",
                    organisation, site, typeShortCode, await _repo.GetExistingLastMinuteRiskAssessmentUidsAsync(orgId).ConfigureAwait(false)).ConfigureAwait(false);

                // One timestamp serves the created and modified columns of both rows and the
                // action and history entries, so they all agree.
                DateTime utcNow = DateTime.UtcNow;
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);

                // The connection opens only now, after all reads, so the insert, the checks and
                // the association sync share one transaction; every early return after this rolls
                // back, and the finally block closes the connection.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // StateTypeId.Value throws when the start result has no type id, and that ends in
                // the catch as an unexpected error.
                int id = await _repo.InsertLastMinuteRiskAssessmentAsync(new LastMinuteRiskAssessmentDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    LastMinuteRiskAssessmentState = start.Result.StateName,
                    LastMinuteRiskAssessmentStateTypeId = start.Result.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = (int)RecordStatus.Active
                }, transaction).ConfigureAwait(false);
                // A non-positive id means the insert produced no row.
                if (id <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to create Last Minute Risk Assessment.";
                    return response;
                }

                // Without checks no checks row is written at create; the update method inserts one
                // later, when checks first arrive.
                if (request.Checks != null)
                {
                    string subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Runs before the checks are serialized, so whatever it sets on them is what
                    // gets stored; the link points to the record's view page with its id and
                    // orgId.
                    new Utils().UpdateQrCodePath(request.Checks, ModuleName, id, $"/#/last-minute-risk-assessment/edit/{id}?dlType=viewRecord&orgId={orgId}", subDomain, returnUrl);

                    // ActionChecks starts a fresh log (previous value null) with the start state's
                    // recorded action, and TransitionHistory opens with a Create entry for the
                    // start state.
                    await _repo.InsertLastMinuteRiskAssessmentChecksAsync(new LastMinuteRiskAssessmentChecksDbo
                    {
                        LastMinuteRiskAssessmentId = id,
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

                // Passes false as the final flag, where update passes true; a false result rolls
                // back the whole create, record and checks included, and returns with status Fail.
                if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, id, request.CategoryId, request.Checks, userId, false).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                transaction.Commit();

                // Queued only after the commit, so nothing is sent for a rolled-back record; a new
                // record has no previous action checks and no actor context, so both are null.
                WorkflowRecordHelper.QueueTransitionNotifications(start.Result.Notifications, "last_minute_risk_assessment", userId, null,
                    ContextParams(orgId, id, organisation), null);

                response.Status = ResponseStatus.Success;
                response.Message = "Last Minute Risk Assessment created successfully.";
                response.Data = new { LastMinuteRiskAssessmentId = id, Uid = uid };
            }
            catch (Exception ex)
            {
                // Also rolls back when a write step threw; before any transaction exists this does
                // nothing.
                transaction?.Rollback();
                LogError(ex, null, "CreateLastMinuteRiskAssessmentAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes the shared connection on whichever path left it open.
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Loads the record, checks the site and category, runs the workflow transition for
        /// request.Trigger, then writes the record, checks and associations in one transaction; a
        /// failed transition returns the same response TransitionAsync received, so its status and
        /// message are whatever that helper set, or Fail.
        /// </summary>
        public async Task<BaseResponse> UpdateLastMinuteRiskAssessmentAsync(int orgId, int lastMinuteRiskAssessmentId, UpdateLastMinuteRiskAssessmentRequestDto request)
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
                var existing = await _repo.GetLastMinuteRiskAssessmentByIdRecordAsync(orgId, lastMinuteRiskAssessmentId).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Last Minute Risk Assessment not found.";
                    return response;
                }

                if (new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                if (!await _repo.IsValidLastMinuteRiskAssessmentCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                // Read before the transition because its ActionChecks feed the transition and,
                // later, the appended action log and the notifications.
                var existingChecks = await _repo.GetLastMinuteRiskAssessmentChecksAsync(lastMinuteRiskAssessmentId).ConfigureAwait(false);
                var transition = await WorkflowRecordHelper.TransitionAsync(_conn, orgId, moduleId, existing.Id, existing.LastMinuteRiskAssessmentState, existing.CreatedBy,
                    request.CategoryId, request.Trigger, request.Comments, existingChecks?.ActionChecks, request.ActorContext, userId, response).ConfigureAwait(false);
                if (!transition.IsSuccess)
                    return response;
                // A state change without a new state type id cannot fill the state type column, so
                // it ends as a generic error before anything is written.
                if (transition.IsEntityStateChanged && !transition.NewStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                DateTime utcNow = DateTime.UtcNow;
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);
                // Without a state change the stored state stays as it is, while the site, category
                // and modified columns are always replaced.
                if (transition.IsEntityStateChanged)
                {
                    existing.LastMinuteRiskAssessmentState = transition.NewState;
                    existing.LastMinuteRiskAssessmentStateTypeId = transition.NewStateTypeId.Value;
                }
                existing.SiteId = request.SiteId;
                existing.CategoryId = request.CategoryId;
                existing.ModifiedOn = utcNow;
                existing.ModifiedBy = userId;

                _conn.Open();
                transaction = _conn.BeginTransaction();
                if (await _repo.UpdateLastMinuteRiskAssessmentAsync(existing, transaction).ConfigureAwait(false) <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to update Last Minute Risk Assessment.";
                    return response;
                }

                if (request.Checks != null)
                {
                    // The action and history entries read existing's state after the assignment
                    // above, so they record the state the record moves into; for a move from state
                    // A to B both name B, with request.Trigger as the history trigger.
                    var checksDbo = new LastMinuteRiskAssessmentChecksDbo
                    {
                        LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId,
                        OrganisationId = orgId,
                        Checks = JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = WorkflowRecordHelper.AppendAction(existingChecks?.ActionChecks, request.Checks, request.ActorContext, userId, user?.DisplayName,
                            existing.LastMinuteRiskAssessmentState, transition.RecordedAction, utcNow),
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        TransitionHistory = WorkflowRecordHelper.TransitionHistory(existing.LastMinuteRiskAssessmentState, existing.LastMinuteRiskAssessmentStateTypeId, request.Trigger, userId, user?.DisplayName, utcNow),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active
                    };
                    // Upsert: an existing row is updated, otherwise the first checks row for this
                    // record is inserted.
                    if (existingChecks != null)
                        await _repo.UpdateLastMinuteRiskAssessmentChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                    else
                        await _repo.InsertLastMinuteRiskAssessmentChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // Here the final flag is true, on create it is false; a failure rolls back the
                // record and checks writes.
                if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, lastMinuteRiskAssessmentId, request.CategoryId, request.Checks, userId, true).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                transaction.Commit();

                // Read after the commit, only for the email footer in the notification parameters.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // Receives the record creator's id, the action checks read before this update and
                // the request's actor context.
                WorkflowRecordHelper.QueueTransitionNotifications(transition.Notifications, "last_minute_risk_assessment", existing.CreatedBy, existingChecks?.ActionChecks,
                    ContextParams(orgId, lastMinuteRiskAssessmentId, organisation), request.ActorContext);

                response.Status = ResponseStatus.Success;
                response.Message = "Last Minute Risk Assessment updated successfully.";
                response.Data = new { LastMinuteRiskAssessmentId = lastMinuteRiskAssessmentId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateLastMinuteRiskAssessmentAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// The association lookup runs on its own connection string, and a record without
        /// associations gets an empty list rather than null.
        /// </summary>
        public async Task<BaseResponse> GetLastMinuteRiskAssessmentDetailsByIdAsync(int orgId, int lastMinuteRiskAssessmentId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await _repo.GetLastMinuteRiskAssessmentDetailsByIdAsync(orgId, lastMinuteRiskAssessmentId).ConfigureAwait(false);
                if (result == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Last Minute Risk Assessment not found.";
                    return response;
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
                var associated = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, new List<int> { result.Id }, true).ConfigureAwait(false);
                result.AssociatedModules = associated.TryGetValue(result.Id, out var modules) ? modules : new List<AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetLastMinuteRiskAssessmentDetailsByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Paged listing; Data carries only the list and TotalRecords from the repository result.
        /// </summary>
        public async Task<BaseResponse> GetAllLastMinuteRiskAssessments(int orgId, LastMinuteRiskAssessmentFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await GetListAsync(orgId, filter, true).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = new { result.LastMinuteRiskAssessmentList, result.TotalRecords };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllLastMinuteRiskAssessment");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Exports every matching record to a spreadsheet, ignoring paging; an empty result stays
        /// Fail with "No records found."
        /// </summary>
        public async Task<BaseResponse> ExportLastMinuteRiskAssessmentsAsync(int orgId, LastMinuteRiskAssessmentFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await GetListAsync(orgId, filter, false).ConfigureAwait(false);
                if (result?.LastMinuteRiskAssessmentList == null || !result.LastMinuteRiskAssessmentList.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The file name's timestamp is the current time in the organisation's time zone,
                // formatted by the EXPORTED_FILE_DATE_FORMAT app setting.
                DateTime orgDateTime = DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string fileName = "TELMEVO_LastMinuteRiskAssessment_" + orgDateTime.ToString(System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]);

                DataTable table = new DataTable("LastMinuteRiskAssessment");
                // Seven text columns; each row below must give its values in this same order.
                foreach (var column in new[] { "UID", "Created On", "Modified On", "Site", "Category", "Initiated by", "Status" })
                    table.Columns.Add(column);
                foreach (var item in result.LastMinuteRiskAssessmentList)
                {
                    // Created and modified times are converted to the organisation's zone and
                    // written as day, short month, year and a 12-hour clock, so 14:05 becomes
                    // 02:05 PM; null text fields become empty strings.
                    table.Rows.Add(item.Uid ?? string.Empty,
                        DAL.Helpers.TimeConverter.LocalTime(item.CreatedOn, timeZone).ToString("dd-MMM-yyyy hh:mm tt"),
                        DAL.Helpers.TimeConverter.LocalTime(item.ModifiedOn, timeZone).ToString("dd-MMM-yyyy hh:mm tt"),
                        item.SiteName ?? string.Empty, item.CategoryName ?? string.Empty, item.InitiatedByName ?? string.Empty,
                        item.LastMinuteRiskAssessmentStatusName ?? string.Empty);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = WorkflowRecordHelper.ExportExcel("RISK_ASSESSMENT_EXPORT_CSV_FOLDER", fileName, table) }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportLastMinuteRiskAssessmentsAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// One record as a PDF (ExportLastMinuteRiskAssessmentPDFHelper, the organisation's banner
        /// and the record's transition history), uploaded and answered with its path. The PDF holds
        /// every section of the checks, so sectionId selects nothing here.
        /// </summary>
        public async Task<BaseResponse> ExportLastMinuteRiskAssessmentPDFAsync(int orgId, int lastMinuteRiskAssessmentId, int? sectionId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // A missing organisation leaves the status as Fail, while a missing record below
                // sets Error.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var record = await _repo.GetLastMinuteRiskAssessmentDetailsByIdAsync(orgId, lastMinuteRiskAssessmentId).ConfigureAwait(false);
                if (record == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Last Minute Risk Assessment not found.";
                    return response;
                }

                // The dates are shifted to local time on the loaded record itself, so the PDF
                // helper prints local times.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                record.CreatedOn = DAL.Helpers.TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = DAL.Helpers.TimeConverter.LocalTime(record.ModifiedOn, timeZone);

                // Falls back to Exports when the setting is missing; the same relative path serves
                // as the upload key and as the returned path.
                string exportsFolder = System.Configuration.ConfigurationManager.AppSettings["RISK_ASSESSMENT_EXPORT_CSV_FOLDER"] ?? "Exports";
                // Slashes in the Uid are replaced so they do not become extra folders, e.g. a Uid
                // A/B/7 gives a name ending in _A_B_7.pdf; a record without a Uid is named by its
                // numeric id.
                string relativePath = System.IO.Path.Combine(exportsFolder, "TELMEVO_LMRA_" + (record.Uid ?? record.Id.ToString()).Replace('/', '_') + ".pdf");
                // Needs a live HttpContext to map the path under the application root; without one
                // this throws into the catch.
                string filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
                // Creates the exports folder if it is absent and leaves an existing one as it is.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));

                string transitionHistory = await _repo.GetLastMinuteRiskAssessmentTransitionHistoryAsync(record.Id).ConfigureAwait(false);
                ExportLastMinuteRiskAssessmentPDFHelper.ExportLastMinuteRiskAssessmentPDF(record, organisation.OrganisationName, organisation.OrganisationBanner, filePath, ModuleName, transitionHistory);
                // The helper's success is judged by the file's presence on disk, not by a return
                // value.
                if (!System.IO.File.Exists(filePath))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to generate PDF.";
                    return response;
                }
                // Runs only once the file exists; an upload exception ends in the catch as an
                // unexpected error.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportLastMinuteRiskAssessmentPDFAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the record and then its checks as two separate calls outside any
        /// transaction, both stamped with the current user.
        /// </summary>
        public async Task<BaseResponse> DeleteLastMinuteRiskAssessmentAsync(int orgId, int lastMinuteRiskAssessmentId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int userId = _currentUserDetails.CurentUserId;
                // A false result is reported as not found, and the checks are then left untouched.
                if (!await _repo.SoftDeleteLastMinuteRiskAssessmentAsync(orgId, lastMinuteRiskAssessmentId, userId).ConfigureAwait(false))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Last Minute Risk Assessment not found.";
                    return response;
                }
                await _repo.SoftDeleteLastMinuteRiskAssessmentChecksByLastMinuteRiskAssessmentIdAsync(lastMinuteRiskAssessmentId, userId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Last Minute Risk Assessment deleted successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteLastMinuteRiskAssessmentAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// The records the filter selects among the sites and categories the user can reach; the
        /// export takes every page.
        /// </summary>
        private async Task<LastMinuteRiskAssessmentListResponseDto> GetListAsync(int orgId, LastMinuteRiskAssessmentFilterParamDto filter, bool paged)
        {
            // A null filter becomes an empty one; the steps below change the filter object in
            // place.
            filter = filter ?? new LastMinuteRiskAssessmentFilterParamDto();
            int userId = _currentUserDetails.CurentUserId;
            // The export clears paging so the repository returns every row.
            if (!paged)
            {
                filter.PageNumber = null;
                filter.PageLimit = null;
            }
            else if (filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
            {
                // With a positive page limit the page number is clamped to at least 1: null or 0
                // gives 1, -3 gives 1 and 4 stays 4; without a positive limit the page number is
                // left as sent.
                filter.PageNumber = Math.Max(filter.PageNumber.GetValueOrDefault(1), 1);
            }

            // Requested site ids are used as given; only an absent or empty list is replaced by
            // the sites the user can access.
            if (filter.SiteIds == null || !filter.SiteIds.Any())
                filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, userId);

            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(ModuleName);
            // The category ids are always replaced by what ResolveAccessibleModuleTypeIds returns
            // for this user and module, given the requested ones.
            filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, userId, orgId, moduleId, filter.CategoryIds);
            if (filter.ShowPendingWithMe)
            {
                var pendingWithMeIds = _repo.GetPendingWithMeLastMinuteRiskAssessmentIds(orgId, moduleId, userId);
                // When nothing is pending for the user, a list holding -1 stands in; inserts treat
                // ids of 0 or below as failures, so no record carries -1 and the filter can match
                // nothing.
                filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
            }

            var result = await _repo.GetAllLastMinuteRiskAssessmentsAsync(orgId, filter).ConfigureAwait(false);
            if (result?.LastMinuteRiskAssessmentList != null && result.LastMinuteRiskAssessmentList.Any())
            {
                // The associations for the whole page come from one call keyed by record id.
                var associated = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId,
                    result.LastMinuteRiskAssessmentList.Select(x => x.Id).ToList(), true).ConfigureAwait(false);
                foreach (var item in result.LastMinuteRiskAssessmentList)
                {
                    item.AssociatedModules = associated.TryGetValue(item.Id, out var modules) ? modules : new List<AssociatedModuleRecordDto>();
                    // Values that arrive as strings are replaced by the form the parse helpers
                    // return; any other value is left as it is.
                    if (item.ActionChecks is string actionChecks)
                        item.ActionChecks = ActionChecksHelper.ParseForResponse(actionChecks);
                    if (item.ListPageChecks is string listPageChecks)
                        item.ListPageChecks = ListPageChecksHelper.ParseForResponse(listPageChecks);
                }
            }
            return result;
        }

        /// <summary>
        /// Parameters for queued notifications: the record id and org id as strings and the
        /// emailFooter value read from the organisation's additional settings; a null organisation
        /// passes null settings to that lookup.
        /// </summary>
        private static Dictionary<string, string> ContextParams(int orgId, int id, OrganisationDBO organisation)
        {
            return new Dictionary<string, string>
            {
                { "lastMinuteRiskAssessmentId", id.ToString() },
                { "orgId", orgId.ToString() },
                { "emailFooter", Utils.GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter") }
            };
        }
    }
}
