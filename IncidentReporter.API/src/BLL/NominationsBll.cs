/*
 * Runs the nomination workflow for training needs in an organisation. It covers listing, reading,
 * creating, updating and soft-deleting nominations and their statuses, listing candidate users,
 * and starting batch scheduling for a TNI. Each public method returns a BaseResponse that starts
 * as Fail and becomes Success only when the work completes; caught exceptions are logged and
 * turned into Error with a generic message. Create and update first validate and filter the
 * nominated users, then write the nomination and its child rows in one transaction on the shared
 * connection, commit, and only then send a notification. Batch scheduling checks the TNI state,
 * marks it Processing and queues background work that builds batches, QR codes and site links,
 * marks the TNI Completed or Failed, and publishes an event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Nominations;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using Newtonsoft.Json;
using System.Web.Hosting;
using System.Configuration;
using System.IO;
using QRCoder;
using System.Text;
using System.Drawing.Imaging;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Every instance works for one caller context and one connection string; repositories created
    /// by its methods mostly reuse the single connection built in the constructor.
    /// </summary>
    public class NominationsBll : BaseBLL
    {
        #region Properties and Constructors
        /// <summary>
        /// Supplies CurentUserId, which is stamped as creator or modifier on every write and sent
        /// as the submitter in notifications.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept as a string so the background batch job can build its own CoursesRepo from it
        /// instead of taking _repo.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by _repo and by the other repositories created per call. Transactional methods
        /// open it themselves and close it in their finally block, so the open or closed state is
        /// shared by every call on this instance.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly NominationsRepo _repo;
        /// <summary>
        /// Builds the connection and repository eagerly; nothing is opened until a transactional
        /// method calls Open.
        /// </summary>
        public NominationsBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new NominationsRepo(_conn);
        }
        #endregion

        #region Nominations
        /// <summary>
        /// Returns one page of nominations for the organisation. Paging is defaulted here and the
        /// date range is converted from the organisation's time zone to UTC before the repository
        /// query runs.
        /// </summary>
        public async Task<BaseResponse> GetAllNominationsAsync(int orgId, NominationsFilterParamDto filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {


                // Only the sign of orgId is checked here; an id with no organisation fails later
                // at the time zone lookup.
                if (orgId <= 0)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // filters must not be null, because reading PageNumber on a null object throws and
                // the catch reports Error. Example: PageNumber null becomes 1 and PageLimit 0
                // becomes 10, so the first ten rows are returned.
                if (filters.PageNumber == null || filters.PageNumber <= 0) filters.PageNumber = 1;
                if (filters.PageLimit == null || filters.PageLimit <= 0) filters.PageLimit = 10;
                var orgRepo = new OrganisationRepo(_conn);
                // The organisation's stored time zone id has to be a system time zone id, because
                // FindSystemTimeZoneById throws on an unknown id and the call ends as Error.
                var orgTimeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZoneId);

                // Convert StartDate and EndDate from Organisation's timezone to UTC
                ApplyDateFilters(filters, orgTimeZone);


                // The repository gets the filter object after ApplyDateFilters has replaced its
                // dates with UTC values.
                var pagedResult = await _repo.GetAllNominationsAsync(orgId, filters).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Nominations fetched successfully.";
                // The client gets the full match count next to the current page, so it can work
                // out how many pages there are.
                response.Data = new
                {
                    TotalCount = pagedResult.TotalCount,
                    Data = pagedResult.Data
                };
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(GetAllNominationsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Reads a single nomination. Non-positive ids are rejected without a query, and a null
        /// result from the repository becomes a Fail response.
        /// </summary>
        public async Task<BaseResponse> GetNominationsByIdAsync(int orgId, int nominationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (nominationId <= 0 || orgId <= 0)
                {
                    response.Message = "Invalid Nomination ID or Organisation ID.";
                    return response;
                }

                var nominationDetails = await _repo.GetNominationDetailsByIdAsync(orgId, nominationId).ConfigureAwait(false);

                if (nominationDetails == null)
                {
                    response.Message = "Nomination not found or is inactive.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Nomination details fetched successfully.";
                response.Data = nominationDetails;
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(GetNominationsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }



        /// <summary>
        /// Creates a nomination. The steps run in this order: validate and filter the users, build
        /// the UID, insert the parent row and its site, department, course and user rows in one
        /// transaction, commit, then notify.
        /// </summary>
        public async Task<BaseResponse> CreateNominationsAsync(int orgId, NominationsRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id is looked up by the literal name "Nominations";
                // ValidateCommonInputAsync rejects the request when it is not positive.
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Nominations");
                var validationResult = await ValidateAndFilterUsersAsync(request, orgId, mimetoModuleId).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(validationResult.ErrorMessage))
                {
                    response.Message = validationResult.ErrorMessage;
                    return response;
                }

                // The request's users are replaced by the filtered list, which keeps only course
                // pairs not already nominated for this TNI. If every pair was already nominated,
                // the list is empty and the nomination row is still created.
                request.NominatedUsers = validationResult.ValidUsers;
                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;
                // The UID is built before the transaction opens, from the serial that
                // GetNominationsSerialAsync returns. Example: serial 42 gives "NOM/00042".
                var uid = await GenerateNominationsUidAsync(orgId).ConfigureAwait(false);

                // Creation and modification share one UTC timestamp and one user id, so a new row
                // shows no edit.
                var dbObject = new NominationsDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    NominationStatusId = request.NominationStatusId,
                    TrainingNeedIdentificationId = request.TrainingNeedIdentificationId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // The connection is opened by hand because BeginTransaction needs an open
                // connection; the finally block closes it on every exit path.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // The child inserts below need this generated id, so this insert must come first
                // inside the transaction.
                var nominationId = await _repo.InsertNominationsAsync(dbObject, transaction).ConfigureAwait(false);
                // A non-positive id means the parent row was not created. The transaction is
                // rolled back explicitly before the early return, because the finally block only
                // closes the connection.
                if (nominationId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Nominations.";
                    return response;
                }

                // The four child inserts share the transaction, so an exception in any of them
                // reaches the outer catch, which rolls back every row written so far.
                await _repo.InsertNominationSitesAsync(nominationId, orgId, request.SiteIds, currentUserId, transaction).ConfigureAwait(false);
                await _repo.InsertNominationDepartmentsAsync(nominationId, orgId, request.DepartmentIds, currentUserId, transaction).ConfigureAwait(false);
                await _repo.InsertNominationCoursesAsync(nominationId, orgId, request.CourseIds, currentUserId, transaction).ConfigureAwait(false);
                await _repo.InsertNominationUsersAsync(nominationId, request.NominatedUsers, currentUserId, transaction).ConfigureAwait(false);

                // The commit happens before the notification, so the saved data does not depend on
                // whether messaging works.
                transaction.Commit();

                // Notification errors are only logged; the already committed nomination is still
                // reported as a success.
                try
                {
                    await SendNominationSubmittedNotification(request, currentUserId, nominationId, orgId).ConfigureAwait(false);
                }
                catch (Exception notifyEx)
                {
                    LogError(notifyEx, null, nameof(CreateNominationsAsync));
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Nomination created successfully.";
                response.Data = new { NominationId = nominationId, Uid = uid };
            }
            catch (Exception e)
            {
                // transaction is null when the failure happened before BeginTransaction, for
                // example during validation, so the null-conditional call skips the rollback.
                transaction?.Rollback();
                LogError(e, null, nameof(CreateNominationsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closing only when the state is Open covers the early returns that never opened
                // the connection.
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Updates a nomination. It mirrors the create flow but syncs the child collections, and it
        /// passes nominationId into validation as currentNominationId for the lookup of already
        /// nominated users.
        /// </summary>
        public async Task<BaseResponse> UpdateNominationsByIdAsync(int orgId, int nominationId, NominationsRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Nominations");
                var validationResult = await ValidateAndFilterUsersAsync(request, orgId, mimetoModuleId, nominationId).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(validationResult.ErrorMessage))
                {
                    response.Message = validationResult.ErrorMessage;
                    return response;
                }

                // As in create, only the course pairs that passed the duplicate filter go on to
                // SyncNominationUsersAsync.
                request.NominatedUsers = validationResult.ValidUsers;
                var currentSiteIds = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                var currentUserId = _currentUserDetails.CurentUserId;

                // The parent update and all four sync calls run in one transaction, so a partial
                // update is rolled back.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A false result covers both a failed update and a nomination that does not exist
                // for this organisation; both lead to rollback and Fail.
                var isUpdated = await _repo.UpdateNominationAsync(nominationId, orgId, request, currentUserId, transaction).ConfigureAwait(false);
                if (!isUpdated)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update the nomination or it does not exist.";
                    return response;
                }

                // The sync calls receive the full requested collections and run after the parent
                // update has succeeded.
                await _repo.SyncNominationSitesAsync(nominationId, orgId, request.SiteIds, currentUserId, transaction).ConfigureAwait(false);
                await _repo.SyncNominationDepartmentsAsync(nominationId, orgId, request.DepartmentIds, currentUserId, transaction).ConfigureAwait(false);
                await _repo.SyncNominationCoursesAsync(nominationId, orgId, request.CourseIds, currentUserId, transaction).ConfigureAwait(false);
                await _repo.SyncNominationUsersAsync(nominationId, request.NominatedUsers, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();

                try
                {
                    // The same submitted-notification path as create runs after every successful
                    // update, so re-saving a nomination whose status is "Nominated" sends the
                    // event again.
                    await SendNominationSubmittedNotification(request, currentUserId, nominationId, orgId).ConfigureAwait(false);
                }
                catch (Exception notifyEx)
                {
                    LogError(notifyEx, null, nameof(UpdateNominationsByIdAsync));
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Nomination updated successfully.";
                response.Data = new { NominationId = nominationId };
            }
            catch (Exception e)
            {
                transaction?.Rollback();
                LogError(e, null, nameof(UpdateNominationsByIdAsync));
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
        /// Soft-deletes a nomination through a single repository call wrapped in a transaction. A
        /// false result rolls back and returns Fail.
        /// </summary>
        public async Task<BaseResponse> SoftDeleteNominationsByIdAsync(int orgId, int nominationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (nominationId <= 0 || orgId <= 0)
                {
                    response.Message = "Invalid Nomination ID or Organisation ID.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // The current user id is passed so the repository can record who made the change.
                var nDeleted = await _repo.SoftDeleteNominationAsync(nominationId, orgId, currentUserId, transaction).ConfigureAwait(false);
                if (!nDeleted)
                {
                    transaction.Rollback();
                    response.Message = "Nomination not found or could not be deleted.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Nomination deleted successfully.";
            }
            catch (Exception e)
            {
                transaction?.Rollback();
                LogError(e, null, nameof(SoftDeleteNominationsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open) _conn.Close();
            }
            return response;
        }
        #endregion

        #region Nominations Status
        /// <summary>
        /// Returns the nomination statuses defined for the organisation. orgId is not range-checked
        /// here.
        /// </summary>
        public async Task<BaseResponse> GetNominationsStatusesAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var data = await _repo.GetNominationsStatusesAsync(orgId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = data;
                response.Message = "Statuses fetched successfully.";
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(GetNominationsStatusesAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Creates a status. A null request or a name that is empty or only whitespace is rejected
        /// before any database call, and a non-positive id from the insert becomes Fail.
        /// </summary>
        public async Task<BaseResponse> CreateNominationsStatusAsync(int orgId, NominationsStatusRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (string.IsNullOrWhiteSpace(request?.Name))
                {
                    response.Message = "Status Name is required.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var id = await _repo.InsertNominationStatusAsync(orgId, request, currentUserId).ConfigureAwait(false);

                if (id <= 0)
                {
                    response.Message = "Failed to create nomination status.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Nomination status created successfully.";
                response.Data = new { Id = id };
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(CreateNominationsStatusAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Updates a status with the same name check as create. A false result from the repository
        /// covers both a missing status and a failed write.
        /// </summary>
        public async Task<BaseResponse> UpdateNominationsStatusByIdAsync(int orgId, int nominationStatusId, NominationsStatusRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (string.IsNullOrWhiteSpace(request?.Name))
                {
                    response.Message = "Status Name is required.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var isUpdated = await _repo.UpdateNominationStatusAsync(orgId, nominationStatusId, request, currentUserId).ConfigureAwait(false);

                if (!isUpdated)
                {
                    response.Message = "Status not found or failed to update.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Nomination status updated successfully.";
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(UpdateNominationsStatusByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes a status. Neither id is range-checked here, so a bad id simply comes back
        /// as false from the repository and gives Fail.
        /// </summary>
        public async Task<BaseResponse> SoftDeleteNominationsStatusByIdAsync(int orgId, int nominationStatusId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var currentUserId = _currentUserDetails.CurentUserId;
                var isDeleted = await _repo.SoftDeleteNominationStatusAsync(orgId, nominationStatusId, currentUserId).ConfigureAwait(false);

                if (!isDeleted)
                {
                    response.Message = "Status not found or failed to delete.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Nomination status deleted successfully.";
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(SoftDeleteNominationsStatusByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        } 
        #endregion

        /// <summary>
        /// Lists the users that can be nominated, one page at a time. Unlike
        /// GetAllNominationsAsync, a null filter object is replaced by a default one and no date
        /// conversion is done.
        /// </summary>
        public async Task<BaseResponse> GetAllUsersForNominationPageAsync(int orgId, NominationsUsersFilterParamDto filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {


                if (orgId <= 0)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Provide basic defaults just in case they aren't supplied
                if (filters == null) filters = new NominationsUsersFilterParamDto();
                // Example: PageNumber -3 becomes 1 and PageLimit null becomes 10.
                if (filters.PageNumber == null || filters.PageNumber <= 0) filters.PageNumber = 1;
                if (filters.PageLimit == null || filters.PageLimit <= 0) filters.PageLimit = 10;

                var pagedResult = await _repo.GetAllUsersForNominationPageAsync(orgId, filters).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Users fetched successfully.";
                response.Data = new
                {
                    TotalCount = pagedResult.TotalCount,
                    Data = pagedResult.Data
                };
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(GetAllUsersForNominationPageAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        #region Batch Scheduling
        /// <summary>
        /// Starts batch scheduling for a TNI. The checks run in order: the organisation exists, the
        /// request names a TNI, no batches exist yet, the TNI record exists, its status is neither
        /// Processing nor Completed, and it has nominees. Only then is the TNI marked Processing
        /// and the work queued, so the response comes back before any batch exists.
        /// </summary>
        public async Task<BaseResponse> ScheduleBatchesForTniAsync(int orgId, ScheduleBatchesDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {


                // The organisation record is loaded in full because its name is passed on to the
                // background notification.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                if (request == null || request.TrainingNeedIdentificationId <= 0)
                {
                    response.Message = "Invalid request. TrainingNeedIdentificationId is required.";
                    return response;
                }

                var tniId = request.TrainingNeedIdentificationId;

                // 1. Check if batches have ALREADY been scheduled for this TNI
                var coursesRepo = new CoursesRepo(_conn);
                // The existence of batch rows is checked before the status, so a TNI that already
                // has batches is refused whatever its scheduling status says.
                var alreadyScheduled = await coursesRepo.CheckIfBatchesExistForTniAsync(tniId).ConfigureAwait(false);
                if (alreadyScheduled)
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = ErrorCode.BatchesAlreadyScheduled;
                    response.Message = "Batches have already been scheduled for this TNI.";
                    return response;
                }

                // 2. Fetch the full training need identification record
                var tniDetails = await coursesRepo.GetTniByIdAsync(orgId, tniId);
                // The TNI is looked up with orgId as well as tniId, so a TNI id from another
                // organisation is reported as not found.
                if (tniDetails == null)
                {
                    response.Message = "Training Need Identification record not found.";
                    return response;
                }

                // 3. Check Batch Scheduling status
                if (tniDetails.BatchSchedulingStatus == BatchSchedulingStatus.Processing)
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = ErrorCode.BatchesBeingScheduled;
                    response.Message = "Batches are currently being scheduled for this TNI. Please wait.";
                    return response;
                }

                // Completed gives the same error code as existing batches. Failed and any other
                // status fall through, so a failed run can be started again unless step 1 finds
                // batches it left behind.
                if (tniDetails.BatchSchedulingStatus == BatchSchedulingStatus.Completed)
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = ErrorCode.BatchesAlreadyScheduled;
                    response.Message = "Batches have already been scheduled for this TNI.";
                    return response;
                }

                // 4. Fetch nominations grouped by courseId directly from the database
                var courseNominees = await _repo.GetTniCourseNomineeCountsAsync(orgId, tniId).ConfigureAwait(false);

                // Each row holds a course and its nominee count for this TNI; without any rows
                // there is nothing to distribute.
                if (courseNominees == null || !courseNominees.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = ErrorCode.NoNominations;
                    response.Message = "No nominations exist for this TNI. Please create nominations before batch scheduling.";
                    return response;
                }

                // 5. Prepare responses and kick off background processing immediately
                var currentUserId = _currentUserDetails.CurentUserId;
                // The connection string is captured as a local so the queued lambda carries the
                // value and the background job can open its own repository with it.
                var capturedConnectionString = _connectionString;

                // Mark status as in progress
                await coursesRepo.UpdateTniBatchSchedulingStatusAsync(tniId, BatchSchedulingStatus.Processing, currentUserId).ConfigureAwait(false);

                // The status is set to Processing before the work is queued, so a second request
                // arriving meanwhile is refused at step 3. QueueBackgroundWorkItem returns at
                // once, and the cancellation token it supplies is not passed to
                // ProcessBatchesInBackground.
                HostingEnvironment.QueueBackgroundWorkItem(cancellationToken =>
                    ProcessBatchesInBackground(capturedConnectionString, orgId, organisation.OrganisationName, tniId, tniDetails, courseNominees, currentUserId));

                // 6. Return success to user
                response.Status = ResponseStatus.Success;
                // Data is null because the batches do not exist yet; callers follow progress
                // through the TNI's scheduling status.
                response.Message = "Batch scheduling has been initiated in the background. This may take a few moments.";
                response.Data = null;
            }
            catch (Exception e)
            {
                LogError(e, null, nameof(ScheduleBatchesForTniAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Builds a deep link for one batch and renders it as a QR PNG. The file is written under
        /// the configured QR folder, handed to the S3 upload helper, and the method returns the
        /// relative path. It blocks on the organisation lookup, so it can be called from
        /// synchronous background code.
        /// </summary>
        public string GenerateBatchQrPngForBackground(int batchId, int orgId, int courseId)
        {
            var org = new OrganisationRepo(_conn).GetOrgById(orgId).GetAwaiter().GetResult();
            // When the organisation or its subdomain is null, the literal "portal" is used as the
            // subdomain.
            var subDomain = org?.SubDomain ?? "portal";
            // The TELMEVO_BASE_LINK_DOMAIN setting is used as a format string whose {0} receives
            // the subdomain. Example: org 3, course 12 and batch 7 append
            // "/#/batches/view/3/12/7?dlType=viewBatch".
            var qrUrl = new StringBuilder(string.Format(ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"], subDomain));
            qrUrl.Append($"/#/batches/view/{orgId}/{courseId}/{batchId}?dlType=viewBatch");

            var qrGenerator = new QRCodeGenerator();
            // Error-correction level Q lets the code be read with roughly a quarter of it damaged.
            var qrCodeData = qrGenerator.CreateQrCode(qrUrl.ToString(), QRCodeGenerator.ECCLevel.Q);
            var qrCode = new QRCode(qrCodeData);
            // Each QR module is drawn 20 pixels wide, so the image size grows with the length of
            // the URL.
            var qrCodeImage = qrCode.GetGraphic(20);

            // The GUID makes every call write a new file name, so regenerating a code for the same
            // batch never overwrites an earlier file.
            var fileName = $"BatchQrCode_{batchId}_{Guid.NewGuid()}.png";
            var relativePath = Path.Combine(ConfigurationManager.AppSettings["TRAINING_BATCH_QR_CODE_FOLDER"], fileName);
            // MapPath returns null when the code is not running under ASP.NET hosting, so the
            // application base directory is used as the root instead.
            var rootPath = HostingEnvironment.MapPath("~") ?? AppDomain.CurrentDomain.BaseDirectory;
            var fullPath = Path.Combine(rootPath, relativePath);

            var directory = Path.GetDirectoryName(fullPath);
            // The target folder is created when it is missing, because saving the image into a
            // folder that does not exist would throw.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            qrCodeImage.Save(fullPath, ImageFormat.Png);
            // The image is saved locally first because the upload helper is given the full local
            // path; the relative path goes with it and is also what the method returns.
            AttachmentsHelper.UploadFileToS3(fullPath, relativePath);

            return relativePath;
        }

        /// <summary>
        /// The background job. It computes batches for every course, bulk-inserts them, re-reads
        /// them to get their ids, adds a QR code to each batch and links batches to their course's
        /// sites. It then marks the TNI Completed and publishes an event. Every async repository
        /// call is blocked on, and any exception marks the TNI Failed.
        /// </summary>
        private void ProcessBatchesInBackground(string connString, int orgId, string organisationName, int tniId, TrainingNeedIdentificationResponseDTO tniDetails, List<TniCourseNomineeCountDto> courseNominees, int currentUserId)
        {
            // Built from the connection string, and created outside the try block so the catch can
            // still use it to record Failed.
            var coursesRepo = new CoursesRepo(connString);
            try
            {
                // 24 is the number of hours in a day; it is the day capacity used to work out how
                // many batches fit per day.
                const int courseHrs = 24;
                // Sunday is the only entry in the schedule-day list passed to the distribution
                // helper.
                var scheduleDays = new List<DayOfWeek> { DayOfWeek.Sunday };
                var courseIds = courseNominees.Select(c => c.CourseId).ToList();

                // Fetch all required mappings in a batch
                var courseDurations = coursesRepo.GetCourseDurationsAsync(orgId, courseIds).GetAwaiter().GetResult();
                // Course durations and course-to-site mappings are loaded once for all course ids,
                // not once per course.
                var courseSitesMap = coursesRepo.GetCourseSitesAsync(courseIds).GetAwaiter().GetResult();

                // Calculate batch distribution for ALL courses at once for complete administrative context
                var scheduledCounts = new Dictionary<DateTime, int>();
                var allCourseBatches = new List<CourseBatchInsertDto>();

                foreach (var courseConfig in courseNominees)
                {
                    // Courses with no nominees produce no batches.
                    if (courseConfig.TotalNominees <= 0) continue;

                    var courseId = courseConfig.CourseId;
                    var totalNominees = courseConfig.TotalNominees;

                    // A course with no mapping gets an empty CourseMappingDto, so the batch size,
                    // duration and name defaults below apply to it.
                    var matchedCourseMapping = courseDurations.ContainsKey(courseId)
                        ? courseDurations[courseId]
                        : new CourseMappingDto();

                    var tniStart = tniDetails.StartDate;
                    // The TNI end date wins over the course mapping's end date. If both are null,
                    // validityEndDate.Value below throws and the TNI is marked Failed.
                    var validityEndDate = tniDetails.EndDate ?? matchedCourseMapping.EndDate;

                    // The batch size defaults to 40 when it is missing or not positive. Example:
                    // 95 nominees at size 40 gives Ceiling(2.375) = 3 batches.
                    var batchSize = matchedCourseMapping.BatchSize != null && matchedCourseMapping.BatchSize > 0 ? matchedCourseMapping.BatchSize.Value : 40;
                    var calculatedNoOfBatches = (int)Math.Ceiling((double)totalNominees / batchSize);
                    // A course without a positive duration is treated as taking a full 24-hour
                    // day.
                    var durationToUse = matchedCourseMapping.CourseHrs > 0 ? matchedCourseMapping.CourseHrs : courseHrs;
                    // Example: an 8-hour course gives Floor(24 / 8) = 3 batches per day, and a
                    // 30-hour course gives 0, which the next line raises to 1.
                    var calculatedNumberOfBatchesPerDay = (int)Math.Floor((double)courseHrs / durationToUse);
                    if (calculatedNumberOfBatchesPerDay < 1) calculatedNumberOfBatchesPerDay = 1;

                    // The mapping's course name is preferred over the name on the nominee row. The
                    // same scheduledCounts dictionary goes to every call, so whatever the helper
                    // records for earlier courses is visible when later courses are distributed.
                    var generatedBatches = BatchDistributionHelper.DistributeBatches(
                        !string.IsNullOrWhiteSpace(matchedCourseMapping.CourseName) ? matchedCourseMapping.CourseName : courseConfig.CourseName,
                        tniStart,
                        validityEndDate.Value,
                        calculatedNoOfBatches,
                        calculatedNumberOfBatchesPerDay,
                        batchSize,
                        scheduleDays,
                        scheduledCounts);

                    // Each generated batch becomes an insert row whose StartDate is the helper's
                    // ScheduledDate, tagged with the course and the TNI.
                    foreach (var batch in generatedBatches)
                    {
                        allCourseBatches.Add(new CourseBatchInsertDto
                        {
                            CourseId = courseId,
                            BatchName = batch.BatchName,
                            StartDate = batch.ScheduledDate,
                            TrainingNeedIdentificationId = tniId
                        });
                    }
                }

                // Insert all batches in one query
                if (allCourseBatches.Any())
                {
                    // All batches for all courses go in through one bulk insert.
                    coursesRepo.InsertCourseBatchesBulkAsync(allCourseBatches, currentUserId).GetAwaiter().GetResult();
                }

                // The batches are read back by TNI to get their generated ids. Step 1 refused any
                // TNI that already had batches, so the rows returned here are the ones just
                // inserted.
                var insertedBatches = coursesRepo.GetCourseBatchesByTniIdAsync(tniId).GetAwaiter().GetResult();

                var batchQrCodeDict = new Dictionary<int, string>();
                // One QR file and one upload are made per batch. Dictionary.Add would throw if the
                // same BatchId came back twice.
                foreach (var batch in insertedBatches)
                {
                    var qrCodePath = GenerateBatchQrPngForBackground(batch.BatchId, orgId, batch.CourseId);
                    batchQrCodeDict.Add(batch.BatchId, qrCodePath);
                }

                if (batchQrCodeDict.Any())
                {
                    // The QR paths are written back to the batches in one bulk update.
                    coursesRepo.UpdateBatchesQrCodesBulkAsync(batchQrCodeDict, currentUserId).GetAwaiter().GetResult();
                }

                // Insert batch sites bulk
                var batchSites = new List<BatchSiteInsertDto>();
                // Every site mapped to a batch's course is linked to that batch. Example: 3
                // batches of a course with 2 sites give 6 rows. Courses with no site mapping get
                // no links.
                foreach (var batch in insertedBatches)
                {
                    if (courseSitesMap.ContainsKey(batch.CourseId))
                    {
                        foreach (var siteId in courseSitesMap[batch.CourseId])
                        {
                            batchSites.Add(new BatchSiteInsertDto
                            {
                                BatchId = batch.BatchId,
                                SiteId = siteId
                            });
                        }
                    }
                }
                if (batchSites.Any())
                {
                    coursesRepo.InsertBatchSitesBulkAsync(batchSites, orgId, currentUserId).GetAwaiter().GetResult();
                }

                // The status is set to Completed only after the batches, QR codes and site links
                // have all been written.
                coursesRepo.UpdateTniBatchSchedulingStatusAsync(tniId, BatchSchedulingStatus.Completed, currentUserId).GetAwaiter().GetResult();

                var moduleId = new TaltetorRepo(_conn).GetModuleIdByName("Nominations");
                // Recipients are the users chosen by the role preferences for the
                // "BatchesScheduled" event in the Nominations module.
                var userIdsToBeNotified = coursesRepo.FetchInformToUserIdsBasedOnRolesFromPreference(orgId, moduleId, "BatchesScheduled").GetAwaiter().GetResult();
                // The event carries only the first course id and, when that course has sites, its
                // first site id; 0 is sent when either is missing.
                var courseIdToNotify = courseIds.Count > 0 ? courseIds[0] : 0;
                var siteIdToNotify = 0;
                if (courseIdToNotify > 0 && courseSitesMap.ContainsKey(courseIdToNotify) && courseSitesMap[courseIdToNotify].Any())
                {
                    siteIdToNotify = courseSitesMap[courseIdToNotify].First();
                }

                // UserIds is serialized to a JSON string before it is added, so the event holds it
                // as one value.
                var notificationData = new Event(Models.Events.NOTIFICATION_FOR_BATCH_SCHEDULING_COMPLETED.ToString());
                notificationData.Add("OrganisationId", orgId);
                notificationData.Add("OrganisationName", organisationName);
                notificationData.Add("TniId", tniId);
                notificationData.Add("TniName", tniDetails.Name);
                notificationData.Add("CourseId", courseIdToNotify);
                notificationData.Add("SiteId", siteIdToNotify);
                notificationData.Add("UserIds", JsonConvert.SerializeObject(userIdsToBeNotified));

                LogInfo($"Triggering {Models.Events.NOTIFICATION_FOR_BATCH_SCHEDULING_COMPLETED.ToString()} to NSQ");
                // The {@Object} placeholder makes the structured logger write out the event's
                // properties, not just its type name.
                LogInfo("NotificationEventObject: {@Object}", notificationData);
                // The event is published to the NSQ topic named in the NOTIFICATIONS_TOPIC_NAME
                // setting.
                NsqHelper.AddToNSQ(notificationData, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }
            catch (Exception ex)
            {
                // Any failure, including one after the Completed update, ends here, and the TNI
                // status is set to Failed.
                LogError(ex, null, nameof(ProcessBatchesInBackground));
                coursesRepo.UpdateTniBatchSchedulingStatusAsync(tniId, BatchSchedulingStatus.Failed, currentUserId).GetAwaiter().GetResult();
            }
        }

        #endregion
        #region Helper Methods

        /// <summary>
        /// Checks the required fields in a fixed order and returns at the first failure. It then
        /// checks the organisation, module and sites against the database, and splits each user's
        /// courses into pairs not yet nominated for the TNI (ValidUsers) and pairs already
        /// nominated (SkippedUsers).
        /// </summary>
        private async Task<UserValidationResultDto> ValidateAndFilterUsersAsync(NominationsRequestDto request, int orgId, int moduleId, int? currentNominationId = null)
        {
            // The result's ErrorMessage stays unset on success; callers treat any non-blank
            // message as failure.
            var result = new UserValidationResultDto();

            // Validate common fields based on input from the user
            if (request.TrainingNeedIdentificationId <= 0)
            {
                // Empty lists count the same as null lists in each of these checks, so an empty
                // array in the payload is rejected.
                result.ErrorMessage = "TNI ID is required and must be greater than zero."; return result;
            }

            if (request.SiteIds == null || !request.SiteIds.Any())
            {
                result.ErrorMessage = "At least one Site ID is required."; return result;
            }

            if (request.DepartmentIds == null || !request.DepartmentIds.Any())
            {
                result.ErrorMessage = "At least one Department ID is required."; return result;
            }

            if (request.CourseIds == null || !request.CourseIds.Any())
            {
                result.ErrorMessage = "At least one Course ID is required."; return result;
            }

            if (request.NominatedUsers == null || !request.NominatedUsers.Any())
            {
                result.ErrorMessage = "At least one user must be nominated."; return result;
            }

            // Validate against DB to ensure IDs are not triavially false and are specific to the user's organization
            var commonErrorMessage = await ValidateCommonInputAsync(orgId, moduleId, request.SiteIds).ConfigureAwait(false);

            // ValidateCommonInputAsync returns null on success, so only a non-blank string stops
            // validation here.
            if (!string.IsNullOrWhiteSpace(commonErrorMessage))
            {
                result.ErrorMessage = commonErrorMessage;
                return result;
            }

            // Fetch all users already nominated for this TNI, including the specific courses they are nominated for
            var existingNominatedUsersWithCourses = await _repo.GetExistingNominatedUsersAsync(request.TrainingNeedIdentificationId, currentNominationId).ConfigureAwait(false);

            // The already nominated pairs were fetched once above; each incoming user and course
            // pair is matched against that list in memory.
            var filteredUsers = new List<NominationUsers>();
            var skippedUsers = new List<NominationUsers>();

            // Loop through the incoming users to separate valid from already nominated
            foreach (var user in request.NominatedUsers)
            {
                // A user with no course ids is dropped without a message and ends up in neither
                // list.
                if (user.CourseIds == null || !user.CourseIds.Any())
                {
                    continue;
                }

                // Repeated course ids are merged first. Example: user 5 sends courses [1, 1, 2]
                // and the pair (5, 2) already exists, so 1 goes to coursesToNominate and 2 to
                // coursesAlreadyNominated.
                var distinctIncomingCourses = user.CourseIds.Distinct().ToList();

                var coursesToNominate = new List<int>();
                var coursesAlreadyNominated = new List<int>();

                foreach (var courseId in distinctIncomingCourses)
                {
                    // A match needs both the user id and the course id; being nominated for
                    // another course of the same TNI does not count.
                    var alreadyNominatedForCourse = existingNominatedUsersWithCourses.Any(existing =>
                        existing.UserId == user.UserId && existing.CourseId == courseId);

                    if (alreadyNominatedForCourse)
                    {
                        coursesAlreadyNominated.Add(courseId);
                    }
                    else
                    {
                        coursesToNominate.Add(courseId);
                    }
                }

                // A user can appear in both lists, each time with the matching subset of courses
                // and the same remarks.
                if (coursesToNominate.Any())
                {
                    filteredUsers.Add(new NominationUsers
                    {
                        UserId = user.UserId,
                        CourseIds = coursesToNominate,
                        Remarks = user.Remarks
                    });
                }

                if (coursesAlreadyNominated.Any())
                {
                    skippedUsers.Add(new NominationUsers
                    {
                        UserId = user.UserId,
                        CourseIds = coursesAlreadyNominated,
                        Remarks = user.Remarks
                    });
                }
            }

            // Both lists can be empty at the same time, when every incoming user had no course
            // ids.
            result.ValidUsers = filteredUsers;
            result.SkippedUsers = skippedUsers;

            return result;
        }

        /// <summary>
        /// Returns the first failing check as a message, or null when all pass. It checks that the
        /// organisation exists, that the module id is positive, and that the repository accepts the
        /// site ids for this organisation.
        /// </summary>
        private async Task<string> ValidateCommonInputAsync(int orgId, int moduleId, List<int> siteIds)
        {
            var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (org == null) return "No Organisation found for given orgId";

            // A non-positive module id means the "Nominations" module name was not resolved by the
            // caller.
            if (moduleId <= 0) return "Nominations module not found.";


            // The repository decides whether the site ids are valid for this organisation; a false
            // result stops validation with a single message for all the ids.
            if (! await _repo.AreValidNominationSiteIdsAsync(orgId, siteIds).ConfigureAwait(false))
            {
                return "Sites not found for the given Ids";
            }

            return null;
        }
        /// <summary>
        /// Builds the display UID from the serial the repository gives for the organisation.
        /// </summary>
        private async Task<string> GenerateNominationsUidAsync(int orgId)
        {
            var nextSerial = await _repo.GetNominationsSerialAsync(orgId).ConfigureAwait(false);
            // "D5" pads to at least five digits but does not cut longer values: serial 7 gives
            // "NOM/00007" and serial 123456 gives "NOM/123456".
            return string.Join("/", new List<string> { "NOM", nextSerial.ToString("D5") });
        }
        /// <summary>
        /// Turns the filter's dates, read as calendar days in the organisation's time zone, into a
        /// UTC range covering whole days. The dates must not have Kind Utc (or Kind Local unless
        /// the zone is the local one), or ConvertTimeToUtc throws.
        /// </summary>
        private void ApplyDateFilters(NominationsFilterParamDto filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.StartDate.HasValue)
            {
                // The time part is dropped, so the range starts at local midnight of the start
                // day.
                DateTime startDateOrg = filter.StartDate.Value.Date;
                filter.StartDate = TimeZoneInfo.ConvertTimeToUtc(startDateOrg, orgTimeZone);
            }

            if (filter.EndDate.HasValue)
            {
                DateTime endDateOrg = filter.EndDate.Value.Date;
                // The end becomes the last tick of its local day. Example: EndDate 10 March in a
                // UTC+05:30 zone becomes 10 March 23:59:59.9999999 local, which is 10 March
                // 18:29:59.9999999 UTC.
                filter.EndDate = TimeZoneInfo.ConvertTimeToUtc(endDateOrg.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }

        /// <summary>
        /// Sends the submitted event only when the request's status resolves to the exact name
        /// "Nominated" and the role preferences give at least one recipient. Callers wrap this
        /// method in their own try/catch, so its exceptions are only logged.
        /// </summary>
        private async Task SendNominationSubmittedNotification(NominationsRequestDto request, int currentUserId, int nominationId, int orgId)
        {
            var newStatusName = await _repo.GetNominationStatusNameById(request.NominationStatusId).ConfigureAwait(false);
            // The TNI is loaded before the status check because its name goes into the event.
            var tniDetails = await new CoursesRepo(_conn).GetTniByIdAsync(orgId, request.TrainingNeedIdentificationId);

            // The comparison is ordinal and case-sensitive, so any other status name sends
            // nothing.
            if (newStatusName == "Nominated")
            {
                var moduleId = new TaltetorRepo(_conn).GetModuleIdByName("Nominations");
                var userIdsToBeNotified = new CoursesRepo(_conn).FetchInformToUserIdsBasedOnRolesFromPreference(orgId, moduleId, "Nominated").GetAwaiter().GetResult();
                
                // When no recipients are configured, no event is built or published.
                if (userIdsToBeNotified != null && userIdsToBeNotified.Any())
                {
                    var notificationData = new Event(Models.Events.NOTIFICATION_FOR_NOMINATIONS_SUBMITTED.ToString());
                    notificationData.Add("OrganisationId", orgId);
                    notificationData.Add("TniId", request.TrainingNeedIdentificationId);
                    // A TNI lookup that returned null makes this line throw; the caller's
                    // notification catch logs it and the saved nomination is not affected.
                    notificationData.Add("TniName", tniDetails.Name);
                    notificationData.Add("NominationId", nominationId);
                    notificationData.Add("SubmittedById", currentUserId);
                    // The recipient ids are serialized to a JSON string, the same way as in the
                    // batch-scheduled event.
                    notificationData.Add("UserIds", JsonConvert.SerializeObject(userIdsToBeNotified));

                    LogInfo($"Triggering {Models.Events.NOTIFICATION_FOR_NOMINATIONS_SUBMITTED.ToString()} to NSQ");
                    NsqHelper.AddToNSQ(notificationData, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }
            }
        }
        #endregion
    }
}
