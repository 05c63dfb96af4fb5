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
        public Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromSafetyKaizenV2ByIdAsync(int orgId, int safetyKaizenId)
        {
            return DimensionsById("safety_kaizen_v2", orgId, safetyKaizenId);
        }
    }
}
