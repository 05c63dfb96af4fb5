using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class SafetyKaizenV2Repo
    {
        /// <summary>
        /// Ids of the organisation's active kaizens in the given categories, as the other V2 modules'
        /// repositories give theirs (CategoryConfigurationsBll's Categories/RecordIds). Callers pass a
        /// non-empty list.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var ids = await _conn.QueryAsync<int>(@"
                    SELECT id
                    FROM safety_kaizen_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                    new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active }).ConfigureAwait(false);
                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
