/*
 * Reads and changes the incident raised from a health record and its link to that record. The
 * reads and the process soft delete open the repository connection themselves and close it in
 * finally, passing along whether this call opened it. The update and link methods instead run on
 * the connection of a caller's MySqlTransaction, so they commit or roll back with the caller's
 * other work and open or close nothing. A health record's link is its newest active mapping row.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The incident (FIR) raised from a health record, as HealthBLL reads and changes it: the link
    /// in health_incident_mapping, the incident by id, its checks, processes and fields.
    /// </summary>
    public partial class IncidentManagementRepo
    {
        /// <summary>The id of the incident raised from the health record, 0 when there is none.</summary>
        public async Task<int> HasAssociatedFIRAsync(int healthId, int orgId)
        {
            // isOpened starts false, so CloseConnection in finally receives false if
            // OpenConnection throws before assigning it.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The int? type lets a missing mapping come back as null, which becomes 0. ORDER
                // BY id DESC takes the newest link when a health record was linked more than once.
                int? incidentId = await _conn.ExecuteScalarAsync<int?>(@"SELECT incident_id FROM health_incident_mapping
                    WHERE health_id = @HealthId AND organisation_id = @OrgId AND status = @Status
                    ORDER BY id DESC LIMIT 1;",
                    new { HealthId = healthId, OrgId = orgId, Status = (int)RecordStatus.Active });
                return incidentId ?? 0;
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<IncidentManagementIncidentDBO> GetIncidentByIdAsync(int incidentId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Null when no active incident has that id in the organisation.
                return await _conn.QueryFirstOrDefaultAsync<IncidentManagementIncidentDBO>(@"SELECT id AS Id, uid AS Uid,
                        incident_date_time AS IncidentDateTime, site_id AS SiteId, category_id AS CategoryId,
                        department_id AS DepartmentId, treatment_of_injury AS TreatmentOfInjury,
                        incident_description AS IncidentDescription, organisation_id AS OrganisationId, reported_by AS ReportedBy,
                        status_id AS StatusId, supervisor_id AS SupervisorId, associated_health_id AS AssociatedHealthId,
                        created_by AS CreatedBy, created_on AS CreatedOn, modified_by AS ModifiedBy, modified_on AS ModifiedOn,
                        status AS Status
                    FROM incident_management_incidents
                    WHERE id = @Id AND organisation_id = @OrgId AND status = @Status;",
                    new { Id = incidentId, OrgId = orgId, Status = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task SoftDeleteIncidentManagementIncidentProcessesAsync(int incidentId, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Soft-deletes every active process row of the incident, filtering by incident
                // only and stamping the current UTC time.
                await _conn.ExecuteAsync(@"UPDATE incident_management_incident_processes
                    SET status = @Inactive, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                    WHERE incident_id = @IncidentId AND status = @Active;",
                    new { IncidentId = incidentId, ModifiedBy = modifiedBy, ModifiedOn = DateTime.UtcNow, Inactive = (int)RecordStatus.Inactive, Active = (int)RecordStatus.Active });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>Replaces the checks of the incident's active checks row, on the transaction's connection.</summary>
        public async Task<bool> UpdateIncidentChecksAsync(IncidentCheckDBO checks, MySqlTransaction transaction)
        {
            // Passing the transaction makes the statement part of it. Returns true when at least
            // one active checks row changed and false when the incident has none.
            return await transaction.Connection.ExecuteAsync(@"UPDATE incident_management_incident_checks
                SET checks = @ChecksString, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                WHERE incident_management_incident_id = @IncidentManagementIncidentId AND status = @Active;",
                new { checks.ChecksString, checks.ModifiedBy, checks.ModifiedOn, checks.IncidentManagementIncidentId, Active = (int)RecordStatus.Active },
                transaction) > 0;
        }

        /// <summary>Writes the incident's fields, on the transaction's connection.</summary>
        public async Task<bool> UpdateIncidentAsync(IncidentManagementIncidentDBO incident, MySqlTransaction transaction)
        {
            // There is no status filter, so a soft-deleted incident is updated too. Uid, created
            // fields and associated_health_id are not written. Returns true when the row matched.
            return await transaction.Connection.ExecuteAsync(@"UPDATE incident_management_incidents
                SET category_id = @CategoryId, treatment_of_injury = @TreatmentOfInjury, status_id = @StatusId,
                    site_id = @SiteId, department_id = @DepartmentId, reported_by = @ReportedBy,
                    incident_date_time = @IncidentDateTime, incident_description = @IncidentDescription,
                    supervisor_id = @SupervisorId, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                WHERE id = @Id AND organisation_id = @OrganisationId;",
                new
                {
                    incident.CategoryId, incident.TreatmentOfInjury, incident.StatusId, incident.SiteId, incident.DepartmentId,
                    incident.ReportedBy, incident.IncidentDateTime, incident.IncidentDescription, incident.SupervisorId,
                    incident.ModifiedBy, incident.ModifiedOn, incident.Id, incident.OrganisationId
                },
                transaction) > 0;
        }

        /// <summary>Links the incident raised from a health record to it (health_incident_mapping and the incident's associated_health_id).</summary>
        public async Task LinkIncidentToHealthAsync(int incidentId, int healthId, int orgId, MySqlTransaction transaction)
        {
            // Inserts a new mapping row rather than replacing one, so after a relink
            // HasAssociatedFIRAsync returns the newest. Both statements run in the transaction, so
            // a rollback undoes them together.
            await transaction.Connection.ExecuteAsync(@"INSERT INTO health_incident_mapping (health_id, incident_id, organisation_id, status)
                VALUES (@HealthId, @IncidentId, @OrgId, @Active);
                UPDATE incident_management_incidents SET associated_health_id = @HealthId WHERE id = @IncidentId;",
                new { HealthId = healthId, IncidentId = incidentId, OrgId = orgId, Active = (int)RecordStatus.Active }, transaction);
        }
    }
}
