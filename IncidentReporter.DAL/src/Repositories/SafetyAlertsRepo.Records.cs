using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Safety alerts (table safety_alerts): the members the API's shared look-ups call (a record's workflow
    /// dimensions, the records of given categories). The class and its constructors stand in SafetyAlertsRepo.cs.
    /// </summary>
    public partial class SafetyAlertsRepo
    {
        /// <summary>The workflow dimensions of one active alert (its category); null when there is none.</summary>
        public Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromSafetyAlertByIdAsync(int orgId, int safetyAlertId)
        {
            return DimensionsById("safety_alerts", orgId, safetyAlertId);
        }

        /// <summary>The ids of the organisation's active alerts in the given categories.</summary>
        public Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            return RecordIdsByCategory("safety_alerts", orgId, categoryIds);
        }
    }
}
