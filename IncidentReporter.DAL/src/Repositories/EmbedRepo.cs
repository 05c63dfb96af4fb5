/*
 * Reads and writes the data behind dashboard embedding for organisations: which master dashboards
 * an organisation may see, the embed and wrapper identifiers behind them, a user's identity
 * fields, and the access grants themselves. Each method passes a lambda to the inherited
 * ExecuteQueryAsync, which supplies the connection, and runs one Dapper query with an anonymous
 * object as parameters. The three embed lookups require an active access row and active
 * dashboards, so an ungranted or inactive item gives an empty list or null rather than an error.
 * Grants are written by a single upsert, and MasterDashboardExistsAsync is a separate call that
 * the grant method does not make itself.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Holds no state beyond what the base class keeps from the connection string, so each call
    /// runs its own query independently.
    /// </summary>
    public class EmbedRepo : BaseRepo
    {
        public EmbedRepo(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Returns all active master dashboards granted to an organisation.
        /// Tenant isolation enforced by requiring join on organisation_dashboard_access.
        /// </summary>
        public async Task<List<EmbedDashboardSummaryDTO>> GetDashboardsByOrganisationIdAsync(int orgId)
        {
            // @Status is bound once and used for both the access row and the dashboard, so a
            // dashboard drops out if either one is not active.
            return await ExecuteQueryAsync(async connection =>
            {
                const string sql = @"
                SELECT
                    md.id                       AS Id,
                    md.name                     AS Name,
                    md.description              AS Description,
                    md.category                 AS Category,
                    md.superset_full_embed_uuid AS SupersetFullEmbedUuid,
                    md.superset_full_dashboard_uuid AS SupersetFullDashboardUuid                
                    FROM master_dashboards md
                INNER JOIN organisation_dashboard_access oda
                    ON oda.master_dashboard_id = md.id
                   AND oda.status = @Status
                WHERE oda.organisation_id = @OrgId
                  AND md.status = @Status
                ORDER BY md.name ASC;";

                // Dapper maps rows to the DTO through the AS aliases in the SQL, so renaming an
                // alias without renaming the property leaves that property unset.
                var result = await connection.QueryAsync<EmbedDashboardSummaryDTO>(sql, new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Materialises the rows into a list; an organisation with no active grants gets an
                // empty list, not null.
                return result.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the Superset embed UUID for a master dashboard,
        /// provided it is active AND the org has active access to it.
        /// Returns null (not an exception) if access/ownership check fails.
        /// </summary>
        public async Task<string> GetAccessibleDashboardEmbedUuidAsync(int orgId, int masterDashboardId)
        {
            // The join and both status filters act as the permission check, so no separate access
            // query is needed before handing out the embed UUID.
            return await ExecuteQueryAsync(async connection =>
            {
                const string sql = @"
                SELECT md.superset_full_embed_uuid
                FROM master_dashboards md
                INNER JOIN organisation_dashboard_access oda
                    ON oda.master_dashboard_id = md.id
                   AND oda.status = @Status
                WHERE md.id = @MasterDashboardId
                  AND oda.organisation_id = @OrgId
                  AND md.status = @Status
                LIMIT 1;";

                // QueryFirstOrDefaultAsync<string> returns null when no row matches, which is how
                // the failed access check reaches the caller.
                return await connection.QueryFirstOrDefaultAsync<string>(sql, new
                {
                    OrgId = orgId,
                    MasterDashboardId = masterDashboardId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the wrapper UUID for a chart, provided it is active,
        /// its parent dashboard is active, and the org has active access
        /// to that dashboard.
        /// Single access point for fetching wrapper UUIDs — tenant isolation here.
        /// </summary>
        public async Task<string> GetAccessibleWrapperUuidAsync(int orgId, string wrapperUuid)
        {
            // Three conditions must all hold for a row: the chart is active, its parent dashboard
            // is active, and the organisation holds an active grant to that dashboard.
            return await ExecuteQueryAsync(async connection =>
            {
                const string sql = @"
                SELECT mdc.superset_wrapper_uuid
                FROM master_dashboard_charts mdc
                INNER JOIN master_dashboards md
                    ON md.id = mdc.master_dashboard_id
                   AND md.status = @Status
                INNER JOIN organisation_dashboard_access oda
                    ON oda.master_dashboard_id = md.id
                   AND oda.status = @Status
                WHERE mdc.superset_wrapper_uuid = @WrapperUuid
                  AND mdc.status = @Status
                  AND oda.organisation_id = @OrgId
                LIMIT 1;";

                // A non-null result is the stored UUID that matched the input, so callers can
                // treat it as a yes-or-no access answer. Under a case-insensitive collation it may
                // differ from the input in letter case.
                return await connection.QueryFirstOrDefaultAsync<string>(sql, new
                {
                    OrgId = orgId,
                    WrapperUuid = wrapperUuid,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns UserUid and Status for a user.
        /// No null/inactive checks here — repo just returns data.
        /// </summary>
        public async Task<UserEmbedIdentityDTO> GetUserEmbedIdentityAsync(int userId)
        {
            return await ExecuteQueryAsync(async connection =>
            {
                const string sql = @"
                SELECT
                    u.user_uid AS UserUid,
                    u.status   AS Status
                FROM users u
                WHERE u.id = @UserId
                LIMIT 1;";

                // When no user has this id, the result is the default of UserEmbedIdentityDTO, so
                // callers must handle a missing user as well as an inactive one.
                return await connection.QueryFirstOrDefaultAsync<UserEmbedIdentityDTO>(sql, new
                {
                    UserId = userId
                }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns all dashboard access records for an organisation.
        /// Includes inactive records.
        /// </summary>
        public async Task<List<OrganisationDashboardAccessDTO>> GetDashboardAccessByOrganisationIdAsync(int orgId)
        {
            return await ExecuteQueryAsync(async connection =>
            {
                // Neither the access row nor the dashboard is filtered by status here. Revoked
                // grants and grants to inactive dashboards are listed too, newest granted_on
                // first, with the dashboard name taken through the join.
                const string sql = @"
                SELECT
                    oda.id                  AS Id,
                    oda.organisation_id     AS OrganisationId,
                    oda.master_dashboard_id AS MasterDashboardId,
                    md.name                 AS DashboardName,
                    oda.status              AS Status,
                    oda.granted_on          AS GrantedOn
                FROM organisation_dashboard_access oda
                INNER JOIN master_dashboards md
                    ON md.id = oda.master_dashboard_id
                WHERE oda.organisation_id = @OrgId
                ORDER BY oda.granted_on DESC;";

                var result = await connection.QueryAsync<OrganisationDashboardAccessDTO>(sql, new
                {
                    OrgId = orgId
                }).ConfigureAwait(false);

                return result.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks whether a master dashboard exists and is active.
        /// </summary>
        public async Task<bool> MasterDashboardExistsAsync(int masterDashboardId)
        {
            // Unlike the access-checked lookups, this ignores organisations and only asks whether
            // the dashboard itself is active.
            return await ExecuteQueryAsync(async connection =>
            {
                const string sql = @"
                SELECT COUNT(1)
                FROM master_dashboards
                WHERE id = @MasterDashboardId
                  AND status = @Status;";

                // COUNT comes back from MySQL as a 64-bit integer, so it is read as long. It is 0
                // when the id is unknown or the dashboard is not active.
                var count = await connection.ExecuteScalarAsync<long>(sql, new
                {
                    MasterDashboardId = masterDashboardId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return count > 0;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Grants dashboard access to an organisation.
        /// Uses INSERT ... ON DUPLICATE KEY UPDATE, so an existing
        /// grant is reactivated instead of duplicated.
        /// </summary>
        public async Task<int> GrantDashboardAccessAsync(int orgId, int masterDashboardId)
        {
            return await ExecuteQueryAsync(async connection =>
            {
                // The upsert only reactivates an existing grant if a unique key covers the
                // organisation and dashboard pair; without one, each call would insert a new row.
                // Status is written as the literal 1, not the @Status parameter.
                const string sql = @"
                INSERT INTO organisation_dashboard_access (organisation_id, master_dashboard_id, status)
                VALUES (@OrgId, @MasterDashboardId, 1)
                ON DUPLICATE KEY UPDATE status = 1, granted_on = NOW();";

                var result = await connection.ExecuteAsync(sql, new
                {
                    OrgId = orgId,
                    MasterDashboardId = masterDashboardId
                }).ConfigureAwait(false);

                // Returns MySQL's affected-row count. With default settings this is 1 for a new
                // grant and 2 when an existing row was updated.
                return result;
            }).ConfigureAwait(false);
        }
    }
}
