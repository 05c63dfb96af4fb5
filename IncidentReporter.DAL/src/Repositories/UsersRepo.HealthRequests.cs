/*
 * Reads one patient's active health requests in an organisation as list items, newest first. It
 * builds one SQL query, binds the organisation, patient and a shared active status, and maps each
 * row to a HealthRequestListItemDTO through Dapper. The connection is opened just before the query
 * and closed in a finally block, so the close step runs even when the query fails.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Returns an empty list, never null, when the patient has no active health requests in the
        /// organisation.
        /// </summary>
        public async Task<List<HealthRequestListItemDTO>> GetHealthRequestsByPatientAsync(int orgId, int userId)
        {
            var sql = new StringBuilder();
            // Every join is a LEFT JOIN, so a request still appears when its user, department,
            // category, site or status row is missing; the matching name column is then null. The
            // site join also requires the location to be active, so an inactive site leaves
            // SiteName null while SiteId keeps its value.
            sql.Append(@"
                        SELECT 
                            hr.id AS Id,
                            hr.uid AS Uid,
                            hr.organisation_id AS OrganisationId,
                            hr.site_id AS SiteId,
                            il.location_name AS SiteName,
                            hr.location AS Location,
                            hr.department_id AS DepartmentId,
                            d.name AS DepartmentName,
                            hr.category_id AS CategoryId,
                            ht.health_type_name AS CategoryName,
                            hr.initiated_by AS InitiatedBy,
                            u.display_name AS InitiatedByName,
                            hr.health_status_id AS HealthStatusId,
                            hos.past_tense_name AS HealthStatusPastTenseName,
                            hos.name AS HealthStatusName,
                            hr.created_on AS CreatedOn,
                            hr.modified_on AS ModifiedOn,
                            hr.created_by AS CreatedBy,
                            hr.modified_by AS ModifiedBy,
                            hr.status AS Status,
                            hr.description AS Description,
                            hr.due_date AS DueDate
                        FROM health_requests hr
                        LEFT JOIN users u               ON u.id = hr.initiated_by
                        LEFT JOIN departments d         ON d.id = hr.department_id
                        LEFT JOIN health_type ht        ON ht.id = hr.category_id
                        LEFT JOIN (SELECT DISTINCT health_id FROM health_checks WHERE status = @Status) hc ON hr.id = hc.health_id
                        LEFT JOIN incident_locations il ON il.id = hr.site_id AND il.status = @Status AND il.is_active = @Status
                        LEFT JOIN health_organisation_statuses hos ON hos.id = hr.health_status_id
                        WHERE hr.organisation_id = @OrgId 
                            AND hr.status = @Status
                            AND hr.patient_id = @UserId
                        ORDER BY hr.created_on DESC");

            // The parameter names must match the @OrgId, @UserId and @Status placeholders in the
            // SQL text.
            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("UserId", userId);
            // One Status value serves the request, the check, the location status and the location
            // is_active flag, so all of these assume the same active value.
            parameters.Add("Status", RecordStatus.Active);
            // This stays false if OpenConnection throws, and that false value is what
            // CloseConnection then receives.
            var opened = false;

            try
            {
                opened = this.OpenConnection();
                // Dapper fills each DTO property from the column alias with the same name, so
                // renaming an alias stops that property from being filled.
                var result = await _conn.QueryAsync<HealthRequestListItemDTO>(sql.ToString(), parameters);

                return result.ToList();
            }
            finally
            {
                // This runs after the return value has been built, and also when the query throws.
                this.CloseConnection(opened);
            }

        }
    }
}
