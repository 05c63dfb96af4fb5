/*
 * Changes the state of one module record. It validates the request, settles which user is recorded
 * as the modifier, passes the change to the status repository, and wraps the repository's outcome
 * in a BaseResponse. Each update is logged before and after it runs, and exceptions become an
 * Error response instead of propagating.
 */
using System;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    public class ModuleStatusBll : BaseBLL
    {
        private readonly RequestParams _currentUserDetails;
        private readonly ModuleStatusRepo _moduleStatusRepo;

        public ModuleStatusBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _moduleStatusRepo = new ModuleStatusRepo(connectionString);
        }

        public async Task<BaseResponse> UpdateModuleRecordStatusAsync(int orgId, int moduleId, int recordId, UpdateModuleStatusRequestDto request)
        {
            // Starts as Fail so each early validation return only needs to set a message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null)
                {
                    response.Message = "Request body is required.";
                    return response;
                }

                if (request.NewStateTypeId <= 0)
                {
                    response.Message = "NewStateTypeId is required.";
                    return response;
                }

                // A positive current user id overrides any ModifiedBy sent in the body; otherwise
                // a positive ModifiedBy from the body is kept.
                if (_currentUserDetails != null && _currentUserDetails.CurentUserId > 0)
                {
                    request.ModifiedBy = _currentUserDetails.CurentUserId;
                }
                else if (!request.ModifiedBy.HasValue || request.ModifiedBy.Value <= 0)
                {
                    // Reached only when there is no positive current user and no positive body
                    // value. A null user context yields 1; otherwise the context's non-positive
                    // id, such as 0, is used as is.
                    request.ModifiedBy = _currentUserDetails == null ? 1 : _currentUserDetails.CurentUserId;
                }

                LogInfo("Common module status update requested.", new { orgId, moduleId, recordId, request.CurrentStateTypeId, request.NewStateTypeId, request.ModifiedBy }, "UpdateModuleRecordStatusAsync");
                UpdateModuleStatusResultDto result = await _moduleStatusRepo.UpdateStatusAsync(orgId, moduleId, recordId, request).ConfigureAwait(false);
                // Success follows the repository's Updated flag, but its message and full result
                // are returned either way, so a refused transition still reaches the caller with
                // its reason.
                response.Status = result.Updated ? ResponseStatus.Success : ResponseStatus.Fail;
                response.Message = result.Message;
                response.Data = result;
                LogInfo("Common module status update completed.", new { orgId, moduleId, recordId, result.Updated, result.PreviousStateTypeId, result.NewStateTypeId, result.Message }, "UpdateModuleRecordStatusAsync");
            }
            catch (Exception exc)
            {
                // Exception details go only to the log; the caller receives a generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(exc, new { orgId, moduleId, recordId, request }, "UpdateModuleRecordStatusAsync");
            }

            return response;
        }
    }
}
