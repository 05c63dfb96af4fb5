using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.Fir;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// First information reports (table fir): the members the API's shared look-ups call (a record's workflow
    /// dimensions, the records of given categories, the Tool Pusher role that FIR and MOC notifications go to).
    /// The class and its constructors stand in ModuleCountRepos.cs.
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
        /// The details of an active report with its site and category names and its latest active checks row
        /// (checks, action checks, list-page checks as stored); null when there is none.
        /// </summary>
        public async Task<FirResponseDto> GetFirDetailsByIdAsync(int orgId, int moduleId, int firId)
        {
            const string query = @"
                SELECT
                    f.id AS Id, f.organisation_id AS OrganisationId, f.site_id AS SiteId, f.category_id AS CategoryId,
                    f.uid AS Uid, f.description AS Description, f.fir_state AS FirState, f.fir_state_type_id AS FirStateTypeId,
                    f.reported_by AS ReportedBy, f.fir_timestamp AS FirTimestamp, f.created_on AS CreatedOn,
                    f.modified_on AS ModifiedOn, f.created_by AS CreatedBy, f.modified_by AS ModifiedBy, f.status AS Status,
                    il.location_name AS LocationName, cc.name AS CategoryName,
                    fc.checks AS ChecksString, fc.action_checks AS ActionChecksString, fc.list_page_checks AS ListPageChecksString
                FROM fir f
                LEFT JOIN incident_locations il ON il.id = f.site_id
                LEFT JOIN category_configurations cc ON cc.id = f.category_id
                LEFT JOIN fir_checks fc ON fc.fir_id = f.id AND fc.status = @Status
                WHERE f.organisation_id = @OrgId
                  AND f.id = @FirId
                  AND f.status = @Status
                ORDER BY fc.id DESC
                LIMIT 1";

            return await QueryFirstOrDefaultAsync<FirResponseDto>(query, new
            {
                OrgId = orgId,
                FirId = firId,
                Status = RecordStatus.Active
            }).ConfigureAwait(false);
        }
    }
}
