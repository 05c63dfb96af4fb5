using System.Collections.Generic;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class SafetyKaizenV2Repo
    {
        /// <summary>
        /// Ids of the organisation's active kaizens in the given categories, as the other V2 modules'
        /// repositories give theirs (CategoryConfigurationsBll's Categories/RecordIds).
        /// </summary>
        public Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            return RecordIdsByCategory("safety_kaizen_v2", orgId, categoryIds);
        }
    }
}
