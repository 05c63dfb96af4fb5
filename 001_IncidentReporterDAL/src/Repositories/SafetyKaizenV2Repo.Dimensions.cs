using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class SafetyKaizenV2Repo
    {
        /// <summary>
        /// The workflow dimensions of one active kaizen of the organisation (its category), as the other V2
        /// modules' repositories read theirs; null when there is none.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromSafetyKaizenV2ByIdAsync(int orgId, int safetyKaizenId)
        {
            const string query = @"
                    SELECT sk.category_id AS CategoryTypeId
                    FROM safety_kaizen_v2 sk
                    WHERE sk.organisation_id = @OrgId
                      AND sk.id = @SafetyKaizenId
                      AND sk.status = @Status";

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query,
                    new { OrgId = orgId, SafetyKaizenId = safetyKaizenId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
