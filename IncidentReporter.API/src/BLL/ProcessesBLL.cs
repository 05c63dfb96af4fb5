/*
 * Business layer for an organisation's processes. Each public method checks its input, calls
 * ProcessesRepo and wraps the outcome in a BaseResponse for the caller. One MySqlConnection is
 * built in the constructor and shared by the repository and, when listing, by an OrganisationRepo.
 * Every response starts as Fail, so early returns for a blank name, a duplicate or a missing
 * record keep that status and carry a message. A thrown exception becomes Error with a generic
 * message and is passed to LogError with the method's name.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.API.BLL
{
    public class ProcessesBLL : BaseBLL
    {
        private ProcessesRepo _repo;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private string _connectionString = string.Empty;
        /// <summary>
        /// Request details of the caller; CurentUserId is read for the audit fields on create,
        /// update and delete.
        /// </summary>
        private RequestParams _currentUserDetails;
        private MySqlConnection _conn;

        /// <summary>
        /// The connection is only constructed here, not opened, and the same instance is handed to
        /// every repository this class creates.
        /// </summary>
        public ProcessesBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new ProcessesRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        public async Task<BaseResponse> GetAllProcessesAsync(int orgId, ProcessFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing filter is replaced with a default one so the date and paging steps
                // below always have an object to work on.
                if (filter == null)
                {
                    filter = new ProcessFilter();
                }

                var orgRepo = new OrganisationRepo(_conn);
                // The organisation's stored time zone ID is resolved with FindSystemTimeZoneById,
                // which throws for an unknown ID and so ends in an Error response.
                var timezoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);

                var userId = _currentUserDetails.CurentUserId;

                // Date filters are adjusted using the organisation's zone before the query runs.
                DateConversionHelper.ApplyDateFilters(filter, orgTimeZone);

                int maxLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // The requested page size is capped at the configured maximum, e.g. a limit of 500
                // with MAX_PAGE_LIMIT 100 becomes 100.
                filter.PageLimit = filter.PageLimit > maxLimit ? maxLimit : filter.PageLimit;
                // PageNumber is rewritten from a 1-based page into a row offset, e.g. page 3 with
                // limit 20 gives (3 - 1) * 20 = 40.
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                var result = await _repo.GetAllProcessesAsync(orgId, filter);
                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, nameof(GetAllProcessesAsync));
            }
            return response;
        }

        public async Task<BaseResponse> GetProcessAsync(int orgId, int processId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await _repo.GetProcessAsync(orgId, processId);
                // A missing process keeps the Fail status but is marked 404 so the caller can tell
                // it apart from other failures.
                if (result == null)
                {
                    response.Message = "Process not found by ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, nameof(GetProcessAsync));
            }
            return response;
        }

        public async Task<BaseResponse> CreateProcessAsync(int orgId, ProcessRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                string validationMessage = "";
                // Validation runs before the database is touched, so a blank or whitespace-only
                // name never reaches the duplicate check.
                if (!ValidateProcessData(request, out validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }
                // The name is trimmed here and in the stored record, so the duplicate check and
                // the saved value use the same text; null is passed where update passes the
                // process ID.
                bool duplicateExists = await _repo.CheckDuplicateProcessAsync(orgId, request.ProcessName?.Trim(), null);
                if (duplicateExists)
                {
                    response.Message = "Process name already exists for this organisation.";
                    return response;
                }
                var userDetails = _currentUserDetails;
                int currentUserId = userDetails.CurentUserId;
                // Created and modified fields both get the current user and UTC time, and new
                // records start Active.
                ProcessListDBO newDbo = new ProcessListDBO
                {
                    ProcessName = request.ProcessName?.Trim(),
                    OrganisationId = orgId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                var createdProcessId = await _repo.CreateProcessAsync(orgId, newDbo);
                response.Status = ResponseStatus.Success;
                response.Message = "Process created successfully.";
                response.Data = new { ProcessId = createdProcessId };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, nameof(CreateProcessAsync));
            }
            return response;
        }
        public async Task<BaseResponse> UpdateProcessAsync(int orgId, int processId, ProcessRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The existence check comes first, so an unknown ID yields 404 even when the
                // request body is also invalid.
                var existingProcess = await _repo.GetProcessAsync(orgId, processId);
                if (existingProcess == null)
                {
                    response.Message = "Process not found by ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                string validationMessage = "";
                if (!ValidateProcessData(request, out validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }
                // Unlike create, the current process ID is passed to the duplicate check.
                bool duplicateExists = await _repo.CheckDuplicateProcessAsync(orgId, request.ProcessName?.Trim(), processId);
                if (duplicateExists)
                {
                    response.Message = "Process name already exists for this organisation.";
                    return response;
                }
                var userDetails = _currentUserDetails;
                int currentUserId = userDetails.CurentUserId;

                // Only the ID, name, modification fields and status are set on this object; its
                // creation fields are left at their defaults.
                ProcessListDBO updatedProcess = new ProcessListDBO
                {
                    Id = processId,
                    ProcessName = request.ProcessName?.Trim(),
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                await _repo.UpdateProcessAsync(orgId, updatedProcess);
                response.Status = ResponseStatus.Success;
                response.Message = "Process updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateProcessAsync));
            }
            return response;
        }
        public async Task<BaseResponse> DeleteProcessAsync(int orgId, int processId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var userDetails = _currentUserDetails;
                int currentUserId = userDetails.CurentUserId;

                // Success is reported once the repository call completes without throwing, and the
                // requested ID is echoed back in Data.
                await _repo.DeleteProcessAsync(orgId, processId, currentUserId);
                response.Status = ResponseStatus.Success;
                response.Message = "Process deleted successfully.";
                response.Data = new { ProcessId = processId };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, nameof(DeleteProcessAsync));
            }
            return response;
        }
        /// <summary>
        /// Returns false with a message for a null, empty or whitespace-only name; a null request
        /// throws here, which the calling method's catch turns into an Error response.
        /// </summary>
        private bool ValidateProcessData(ProcessRequestDTO request, out string message)
        {
            if (string.IsNullOrWhiteSpace(request.ProcessName))
            {
                message = "Process name cannot be empty.";
                return false;
            }
            message = string.Empty;
            return true;
        }
    }
}
