using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly MySql.Data.MySqlClient.MySqlConnection _conn;
        private readonly WorkPermitV2Repo _workPermitV2Repo;

        /// <summary>
        /// Both repositories built here and in the chain lookup share this one connection.
        /// </summary>
        public WorkPermitV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
            _workPermitV2Repo = new WorkPermitV2Repo(_conn);
        }

        /// <summary>
        /// Returns Fail with no message when the insert yields no positive id, Success with the new
        /// id otherwise, and Error after logging any exception.
        /// </summary>
        public async Task<BaseResponse> CreateWorkPermitV2Async(int orgId, CreateWorkPermitV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var result = await _workPermitV2Repo.CreateWorkPermitV2Async(orgId, request, _currentUserDetails.CurentUserId).ConfigureAwait(false);

                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = Constants.InsertSuccess;
                    response.Data = new { id = (int)result };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, request, "CreateWorkPermitV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        public async Task<BaseResponse> RenewWorkPermitV2Async(int orgId, int parentWorkPermitId, CreateRenewalWorkPermitV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Without the revise flag the permit goes through the renewal path; with it, a new
                // permit is created that points back to the parent as a revised copy.
                if (!request.ReviseWorkPermit)
                {
                    var result = await _workPermitV2Repo.RenewWorkPermitV2Async(orgId, parentWorkPermitId, request, _currentUserDetails.CurentUserId).ConfigureAwait(false);
                    if (result > 0)
                    {
                        response.Status = ResponseStatus.Success;
                        response.Message = Constants.InsertSuccess;
                        response.Data = new { id = (int)result };
                    }
                    else if (result == 0)
                    {
                        response.Message = "Selected parent work permit is not eligible for renewal.";
                    }
                    return response;
                }

                // The renewal request is copied into a create request by round-tripping it through
                // JSON, so only properties whose names match carry over; if deserialization yields
                // null, an empty create request is used instead.
                var createRequest = JsonConvert.DeserializeObject<CreateWorkPermitV2RequestDto>(JsonConvert.SerializeObject(request))
                                    ?? new CreateWorkPermitV2RequestDto();
                createRequest.RenewalParentWorkPermitV2Id = parentWorkPermitId;
                createRequest.RenewalType = "revise";

                var revisedResult = await _workPermitV2Repo.CreateWorkPermitV2Async(orgId, createRequest, _currentUserDetails.CurentUserId).ConfigureAwait(false);
                // A result of zero or below is reported as the parent not qualifying for revision.
                if (revisedResult > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = Constants.InsertSuccess;
                    response.Data = new { id = (int)revisedResult };
                }
                else
                {
                    response.Message = "Selected parent work permit is not eligible for revise (expired-only revise allowed).";
                }
            }
            catch (Exception ex)
            {
                LogError(ex, request, "RenewWorkPermitV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        public async Task<BaseResponse> GetWorkPermitV2RenewalChainAsync(int orgId, int workPermitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var selectedPermit = await _workPermitV2Repo.GetWorkPermitV2RecordByIdAsync(orgId, workPermitId).ConfigureAwait(false);
                // A missing permit is answered as Fail before any lifecycle lookup runs.
                if (selectedPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                var moduleRepo = new TaltetorRepo(_conn);
                int moduleId = moduleRepo.GetMimetoModuleIdByModuleName("Work Permit V2");

                var lifecycleRepo = new IncidentReporter.DAL.Repositories.ModuleEntityLifecycleRepo(_conn);
                var lifecycle = await lifecycleRepo.GetByEntityAsync(orgId, moduleId, workPermitId).ConfigureAwait(false);
                // With no lifecycle record, the selected permit is treated as the root of its own
                // chain.
                int rootEntityId = lifecycle?.RootEntityId ?? workPermitId;

                var chain = await lifecycleRepo.GetRenewalChainAsync(orgId, moduleId, rootEntityId).ConfigureAwait(false);

                // Distinct drops repeated entity ids while keeping the first-seen order from the
                // chain query.
                var ids = chain.Select(x => x.EntityId).Distinct().ToList();
                // The root is put first when the lifecycle rows do not include it, so a permit
                // with no renewals still returns a one-item chain.
                if (!ids.Contains(rootEntityId))
                {
                    ids.Insert(0, rootEntityId);
                }

                var chainItems = await _workPermitV2Repo.GetWorkPermitsV2ByIdsAsync(orgId, ids).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = chainItems;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetWorkPermitV2RenewalChainAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
    }
}
