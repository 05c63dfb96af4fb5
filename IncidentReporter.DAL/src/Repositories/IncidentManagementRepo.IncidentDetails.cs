/*
 * Loads one active incident of an organisation as a flat set of rows built from a single joined
 * query: incident columns, the display names of its site, category, department, status and
 * reporter, its active checks, and one row per active approver. Callers must group the rows
 * themselves; the incident columns repeat on every row and only the approver columns differ. The
 * connection is opened for the query and closed in a finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo
    {
        /// <summary>
        /// The active incident with its names and checks, one row per approver (approver columns null when it has none).
        /// </summary>
        public async Task<List<IncidentManagementIncidentResponseDTO>> GetIncidentManagementIncidentDetails(int orgId, int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // LEFT JOINs keep the incident when a name, the checks row or any approver is
                // missing, so an incident with no approvers still gives one row with null approver
                // columns. The same @Status filters the incident, its checks and its approvers;
                // more than one active checks row would repeat each approver row. ORDER BY
                // ia.sequence returns approvers in their sequence order.
                var rows = await _conn.QueryAsync<IncidentManagementIncidentResponseDTO>(@"
                    SELECT inc.id AS Id, inc.uid AS Uid, inc.incident_date_time AS IncidentDateTime, inc.site_id AS SiteId,
                           inc.category_id AS CategoryId, inc.department_id AS DepartmentId, inc.treatment_of_injury AS TreatmentOfInjury,
                           inc.incident_description AS IncidentDescription, inc.organisation_id AS OrganisationId, inc.reported_by AS ReportedByID,
                           inc.status_id AS StatusId, inc.created_on AS CreatedOn, inc.modified_on AS ModifiedOn, inc.created_by AS CreatedBy,
                           inc.modified_by AS ModifiedBy, inc.status AS Status, checks.checks AS ConfigChecks,
                           site.location_name AS SiteName, cat.category_name AS CategoryName, dept.name AS DepartmentName,
                           u.display_name AS ReportedByName, ist.name AS StatusName,
                           ia.id AS ApproverId, ia.level_of_approver AS LevelOfApprover, ia.created_by AS ApproverCreatedBy,
                           ia.mimeto_role_id AS MimetoRoleId, ia.user_id AS UserId, ia.is_approved AS IsApproved, ia.sequence AS Sequence,
                           au.display_name AS ApproverName
                    FROM incident_management_incidents inc
                    LEFT JOIN users u ON u.id = inc.reported_by
                    LEFT JOIN incident_management_incident_categories cat ON cat.id = inc.category_id
                    LEFT JOIN incident_locations site ON site.id = inc.site_id
                    LEFT JOIN departments dept ON dept.id = inc.department_id
                    LEFT JOIN incident_management_incident_statuses ist ON ist.id = inc.status_id
                    LEFT JOIN incident_management_incident_checks checks ON checks.incident_management_incident_id = inc.id AND checks.status = @Status
                    LEFT JOIN incident_management_incident_approvers ia ON ia.incident_management_incident_id = inc.id AND ia.status = @Status
                    LEFT JOIN users au ON au.id = ia.user_id
                    WHERE inc.id = @IncidentId AND inc.organisation_id = @OrgId AND inc.status = @Status
                    ORDER BY ia.sequence",
                    new { IncidentId = incidentId, OrgId = orgId, Status = (int)RecordStatus.Active });
                // An empty list means the incident does not exist, is not active, or belongs to
                // another organisation.
                return rows.ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
