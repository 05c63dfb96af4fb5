using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// First information reports (table fir): the members the API's shared look-ups call (a record's workflow
    /// dimensions, the records of given categories, the Tool Pusher role that FIR and MOC notifications go to),
    /// and the two look-ups the other module tables share (as CountByCategory). The class and its constructors
    /// stand in ModuleCountRepos.cs.
    /// </summary>
    public partial class FirRepo
    {
        private const string ToolPusherRoleName = "Tool Pusher";

        /// <summary>The workflow dimensions of one active report (its category); null when there is none.</summary>
        public Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromFirByIdAsync(int orgId, int firId)
        {
            return DimensionsById("fir", orgId, firId);
        }

        /// <summary>The ids of the organisation's active reports in the given categories.</summary>
        public Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            return RecordIdsByCategory("fir", orgId, categoryIds);
        }

        /// <summary>The id of the active access-control role named "Tool Pusher"; null when there is none.</summary>
        public async Task<int?> GetToolPusherRoleIdAsync()
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM mimeto_roles
                    WHERE name = @RoleName
                      AND status = @Status
                    ORDER BY id
                    LIMIT 1";

                return await _conn.QueryFirstOrDefaultAsync<int?>(query, new
                {
                    RoleName = ToolPusherRoleName,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The workflow dimensions (the category) of one active record of a module table; null when there is none.
        /// The table name is one of the fixed module tables named by the callers here.
        /// </summary>
        internal async Task<EntityWorkflowDimensionsDto> DimensionsById(string table, int orgId, int id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    "SELECT category_id AS CategoryTypeId FROM " + table + @"
                      WHERE organisation_id = @OrgId AND id = @Id AND status = @Status;",
                    new { OrgId = orgId, Id = id, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The ids of the organisation's active records of a module table in the given categories (none for none).
        /// The table name is one of the fixed module tables named by the callers here.
        /// </summary>
        internal async Task<List<int>> RecordIdsByCategory(string table, int orgId, List<int> categoryIds)
        {
            if (categoryIds == null || !categoryIds.Any())
                return new List<int>();

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var rows = await _conn.QueryAsync<int>(
                    "SELECT id FROM " + table + @"
                      WHERE organisation_id = @OrgId AND category_id IN @CategoryIds AND status = @Status;",
                    new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active }).ConfigureAwait(false);

                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
