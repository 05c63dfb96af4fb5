using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Investigations (table investigations, checks in investigation_checks): a record's workflow dimensions and
    /// the records of given categories, as the API's shared look-ups call them; the members the investigation BLL
    /// calls are further parts of this class.
    /// </summary>
    public partial class InvestigationsRepo : ModuleRepoBase
    {
        public InvestigationsRepo(MySqlConnection conn) : base(conn)
        {
        }

        public InvestigationsRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>The workflow dimensions of one active investigation (its category); null when there is none.</summary>
        public Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromInvestigationByIdAsync(int orgId, int investigationId)
        {
            return DimensionsById("investigations", orgId, investigationId);
        }

        /// <summary>The ids of the organisation's active investigations in the given categories.</summary>
        public Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            return RecordIdsByCategory("investigations", orgId, categoryIds);
        }
    }
}
