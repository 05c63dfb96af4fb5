/*
 * Returns a work permit's renewal chain. It checks that the permit exists, looks up its lifecycle
 * record to find the root entity, collects the chain's entity ids, and loads those permits as the
 * response data. The constructor builds one MySQL connection, and every repository created in this
 * class shares it.
 */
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

        public WorkPermitV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
            _workPermitV2Repo = new WorkPermitV2Repo(_conn);
        }

        public async Task<BaseResponse> GetWorkPermitV2RenewalChainAsync(int orgId, int workPermitId)
        {
            // The response starts as Fail, so the early return for a missing permit reports
            // failure with only a message set.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var selectedPermit = await _workPermitV2Repo.GetWorkPermitV2RecordByIdAsync(orgId, workPermitId).ConfigureAwait(false);
                if (selectedPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                // The module id is looked up by name on each call and is then used for both
                // lifecycle queries.
                var moduleRepo = new TaltetorRepo(_conn);
                int moduleId = moduleRepo.GetMimetoModuleIdByModuleName("Work Permit V2");

                var lifecycleRepo = new IncidentReporter.DAL.Repositories.ModuleEntityLifecycleRepo(_conn);
                var lifecycle = await lifecycleRepo.GetByEntityAsync(orgId, moduleId, workPermitId).ConfigureAwait(false);
                // With no lifecycle record, the permit is treated as its own root. For example,
                // permit 42 with root 10 loads the chain of 10, while permit 42 with no record
                // loads the chain of 42.
                int rootEntityId = lifecycle?.RootEntityId ?? workPermitId;

                var chain = await lifecycleRepo.GetRenewalChainAsync(orgId, moduleId, rootEntityId).ConfigureAwait(false);

                // Distinct drops repeated entity ids, and the order of the rest follows the chain
                // as returned.
                var ids = chain.Select(x => x.EntityId).Distinct().ToList();
                if (!ids.Contains(rootEntityId))
                {
                    // The root is put first when the chain lacks it, so the root permit is always
                    // requested.
                    ids.Insert(0, rootEntityId);
                }

                var chainItems = await _workPermitV2Repo.GetWorkPermitsV2ByIdsAsync(orgId, ids).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = chainItems;
            }
            catch (Exception ex)
            {
                // The exception is logged here, and the caller gets only a generic message with
                // Error status.
                LogError(ex, null, "GetWorkPermitV2RenewalChainAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
    }
}
