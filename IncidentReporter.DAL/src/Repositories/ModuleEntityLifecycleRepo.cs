/*
 * Keeps one lifecycle row per organisation, module and entity in module_entity_lifecycles. The row
 * records when the entity closed, its renewal deadline and its place in a renewal chain that hangs
 * off a root entity. Both readers return only rows whose status is RecordStatus.Active, and they
 * open and close the connection on every call. Each writer takes an optional transaction: without
 * one it opens and closes the connection itself, and with one it leaves that to the caller. This
 * lets InsertRenewalLifecycleAsync and MarkRenewedAsync share a tx, so the new renewal row and the
 * flag on the entity it renews commit or roll back together.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class ModuleEntityLifecycleRepo : BaseRepo
    {
        public ModuleEntityLifecycleRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>Used by renewal services with an external connection.</summary>
        public ModuleEntityLifecycleRepo(MySqlConnection conn) : base(conn)
        {
        }

        // ─────────────────────────────────────────────
        // Read operations
        // ─────────────────────────────────────────────

        /// <summary>
        /// Returns the first lifecycle record for a given entity (by entity_id).
        /// </summary>
        public async Task<ModuleEntityLifecycleDbo> GetByEntityAsync(
            int organisationId, int moduleId, int entityId)
        {
            // isOpened starts false, so the finally block still passes a defined value to
            // CloseConnection if OpenConnection throws.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Gives back the default (null for a class) when no Active row matches; rows with
                // any other status are ignored, so a lifecycle in another status reads as absent.
                return await _conn.QueryFirstOrDefaultAsync<ModuleEntityLifecycleDbo>(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        entity_id AS EntityId,
                        parent_entity_id AS ParentEntityId,
                        root_entity_id AS RootEntityId,
                        renewal_count AS RenewalCount,
                        is_renewed AS IsRenewed,
                        renewed_entity_id AS RenewedEntityId,
                        closed_on AS ClosedOn,
                        renewal_deadline AS RenewalDeadline,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM module_entity_lifecycles
                    WHERE organisation_id = @OrganisationId
                      AND module_id = @ModuleId
                      AND entity_id = @EntityId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        EntityId = entityId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                // Runs whether the query succeeds or throws, and hands back whatever
                // OpenConnection returned.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns all lifecycle records in a renewal chain for a given root entity.
        /// Ordered by renewal_count ASC so the oldest entry is first.
        /// </summary>
        public async Task<List<ModuleEntityLifecycleDbo>> GetRenewalChainAsync(
            int organisationId, int moduleId, int rootEntityId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Matches the root's own row (entity_id = root) plus every row whose
                // root_entity_id points at it; entity_id breaks ties between equal renewal_count
                // values. For root 10 at count 0 with renewals 11 and 12 at counts 1 and 2, the
                // list comes back as 10, 11, 12. The result is an empty list, not null, when
                // nothing matches.
                return (await _conn.QueryAsync<ModuleEntityLifecycleDbo>(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        entity_id AS EntityId,
                        parent_entity_id AS ParentEntityId,
                        root_entity_id AS RootEntityId,
                        renewal_count AS RenewalCount,
                        is_renewed AS IsRenewed,
                        renewed_entity_id AS RenewedEntityId,
                        closed_on AS ClosedOn,
                        renewal_deadline AS RenewalDeadline,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM module_entity_lifecycles
                    WHERE organisation_id = @OrganisationId
                      AND module_id = @ModuleId
                      AND status = @Status
                      AND (entity_id = @RootEntityId OR root_entity_id = @RootEntityId)
                    ORDER BY renewal_count ASC, entity_id ASC;",
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        RootEntityId = rootEntityId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // ─────────────────────────────────────────────
        // Write operations — called when a module becomes CLOSED
        // ─────────────────────────────────────────────

        /// <summary>
        /// Upserts one lifecycle row per entity when it transitions to CLOSED.
        /// Safe to call multiple times; the ON DUPLICATE KEY UPDATE keeps closed_on current.
        /// An optional <paramref name="tx"/> can be passed so the lifecycle write
        /// participates in the same transaction as the broader state-transition.
        /// </summary>
        public async Task<int> UpsertClosedLifecycleAsync(
            ModuleEntityLifecycleDbo lifecycle,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction the method neither opens nor closes the connection, so the
                // caller must supply it open and keep it for the transaction's lifetime; without
                // one the method opens its own.
                if (tx == null) isOpened = OpenConnection();

                // On a unique-key clash only the closing fields are refreshed: closed_on,
                // renewal_deadline, modified_on, modified_by and status. parent_entity_id,
                // renewal_count, is_renewed, renewed_entity_id and the created_* columns keep
                // their stored values, so a repeated close does not undo a renewal mark.
                // root_entity_id is only filled when it is NULL: stored 7 with incoming 9 stays 7,
                // while stored NULL with incoming 9 becomes 9.
                const string sql = @"
                    INSERT INTO module_entity_lifecycles
                        (organisation_id, module_id, entity_id, parent_entity_id,
                         root_entity_id, renewal_count, is_renewed, renewed_entity_id,
                         closed_on, renewal_deadline, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@OrganisationId, @ModuleId, @EntityId, @ParentEntityId,
                         @RootEntityId, @RenewalCount, @IsRenewed, @RenewedEntityId,
                         @ClosedOn, @RenewalDeadline, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status)
                    ON DUPLICATE KEY UPDATE
                        closed_on = VALUES(closed_on),
                        renewal_deadline = VALUES(renewal_deadline),
                        root_entity_id = COALESCE(root_entity_id, VALUES(root_entity_id)),
                        modified_on = VALUES(modified_on),
                        modified_by = VALUES(modified_by),
                        status = VALUES(status);";

                // Dapper binds each @-name to the DBO property of the same name. The result is the
                // affected-row count MySQL reports for the upsert, which counts an updated row
                // differently from a new one.
                return await _conn.ExecuteAsync(sql, lifecycle, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                // Skipped when a tx was given, so the caller's connection stays open for the rest
                // of its transaction.
                if (tx == null) CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Batch-upserts lifecycle rows for multiple entities in one statement.
        /// </summary>
        public async Task<int> UpsertClosedLifecyclesAsync(
            List<ModuleEntityLifecycleDbo> lifecycles,
            IDbTransaction tx = null)
        {
            // Null or empty input returns 0 before any SQL is built or any connection is opened.
            if (lifecycles == null || !lifecycles.Any()) return 0;

            bool isOpened = false;
            try
            {
                // Build a VALUES list explicitly since Dapper multi-row insert via
                // object array is not directly supported — use a dynamic values clause.
                var valuesClauses = new System.Text.StringBuilder(@"
                    INSERT INTO module_entity_lifecycles
                        (organisation_id, module_id, entity_id, parent_entity_id,
                         root_entity_id, renewal_count, is_renewed, renewed_entity_id,
                         closed_on, renewal_deadline, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES ");

                // Each row gets index-suffixed parameter names, so the 15 values of row i cannot
                // clash with other rows. For 3 rows the statement carries 45 parameters, from
                // @OrganisationId0 to @Status2.
                var parameters = new DynamicParameters();
                for (int i = 0; i < lifecycles.Count; i++)
                {
                    var row = lifecycles[i];
                    // Puts a comma before every tuple except the first, so the VALUES list stays
                    // valid.
                    if (i > 0) valuesClauses.Append(", ");

                    valuesClauses.Append($@"
                        (@OrganisationId{i}, @ModuleId{i}, @EntityId{i}, @ParentEntityId{i},
                         @RootEntityId{i}, @RenewalCount{i}, @IsRenewed{i}, @RenewedEntityId{i},
                         @ClosedOn{i}, @RenewalDeadline{i}, @CreatedOn{i}, @ModifiedOn{i},
                         @CreatedBy{i}, @ModifiedBy{i}, @Status{i})");

                    // Names here must match the tuple placeholders above, without the @. Adding a
                    // column means changing the column list, the tuple template and these calls
                    // together.
                    parameters.Add($"OrganisationId{i}", row.OrganisationId);
                    parameters.Add($"ModuleId{i}", row.ModuleId);
                    parameters.Add($"EntityId{i}", row.EntityId);
                    parameters.Add($"ParentEntityId{i}", row.ParentEntityId);
                    parameters.Add($"RootEntityId{i}", row.RootEntityId);
                    parameters.Add($"RenewalCount{i}", row.RenewalCount);
                    parameters.Add($"IsRenewed{i}", row.IsRenewed);
                    parameters.Add($"RenewedEntityId{i}", row.RenewedEntityId);
                    parameters.Add($"ClosedOn{i}", row.ClosedOn);
                    parameters.Add($"RenewalDeadline{i}", row.RenewalDeadline);
                    parameters.Add($"CreatedOn{i}", row.CreatedOn);
                    parameters.Add($"ModifiedOn{i}", row.ModifiedOn);
                    parameters.Add($"CreatedBy{i}", row.CreatedBy);
                    parameters.Add($"ModifiedBy{i}", row.ModifiedBy);
                    parameters.Add($"Status{i}", row.Status);
                }

                // Uses the same update rules as UpsertClosedLifecycleAsync, so batch and single
                // closes leave an existing row in the same state.
                valuesClauses.Append(@"
                    ON DUPLICATE KEY UPDATE
                        closed_on = VALUES(closed_on),
                        renewal_deadline = VALUES(renewal_deadline),
                        root_entity_id = COALESCE(root_entity_id, VALUES(root_entity_id)),
                        modified_on = VALUES(modified_on),
                        modified_by = VALUES(modified_by),
                        status = VALUES(status);");

                // The connection is opened only after the statement is built, so it stays open
                // just for the execute.
                if (tx == null) isOpened = OpenConnection();
                await _conn.ExecuteAsync(valuesClauses.ToString(), parameters, transaction: tx)
                           .ConfigureAwait(false);
                // Returns the number of input rows rather than ExecuteAsync's affected-row count,
                // which for an upsert depends on how many rows were inserted versus updated.
                return lifecycles.Count;
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        // ─────────────────────────────────────────────
        // Renewal chain helpers
        // ─────────────────────────────────────────────

        /// <summary>
        /// Inserts a new renewal entity row into module_entity_lifecycles,
        /// linking it back to the root via root_entity_id and incrementing renewal_count.
        /// </summary>
        public async Task<int> InsertRenewalLifecycleAsync(
            ModuleEntityLifecycleDbo lifecycle,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // Same transaction rule as the upserts: given a tx, the caller owns opening and
                // closing the connection.
                if (tx == null) isOpened = OpenConnection();

                // Plain INSERT with no ON DUPLICATE KEY UPDATE, so a row whose unique key already
                // exists makes MySQL raise an error instead of updating. root_entity_id,
                // parent_entity_id and renewal_count are written exactly as set on the DBO;
                // nothing here computes them.
                const string sql = @"
                    INSERT INTO module_entity_lifecycles
                        (organisation_id, module_id, entity_id, parent_entity_id,
                         root_entity_id, renewal_count, is_renewed, renewed_entity_id,
                         closed_on, renewal_deadline, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@OrganisationId, @ModuleId, @EntityId, @ParentEntityId,
                         @RootEntityId, @RenewalCount, @IsRenewed, @RenewedEntityId,
                         @ClosedOn, @RenewalDeadline, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);";

                // Returns the affected-row count, 1 for a successful insert.
                return await _conn.ExecuteAsync(sql, lifecycle, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks the original entity as renewed by populating is_renewed = 1
        /// and renewed_entity_id with the entity_id of the new renewal.
        /// </summary>
        public async Task<int> MarkRenewedAsync(
            int organisationId,
            int moduleId,
            int entityId,
            int renewedEntityId,
            int modifiedBy,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();

                // The is_renewed = 0 guard makes a second call for the same entity match no row,
                // so it returns 0 and renewed_entity_id keeps its first value. A 0 result
                // therefore means the row is not active, does not exist or was already renewed.
                // modified_on comes from the database's UTC clock, not the caller's.
                const string sql = @"
                    UPDATE module_entity_lifecycles
                    SET
                        is_renewed = 1,
                        renewed_entity_id = @RenewedEntityId,
                        modified_on = UTC_TIMESTAMP(),
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND module_id = @ModuleId
                      AND entity_id = @EntityId
                      AND status = @Status
                      AND is_renewed = 0;";

                // The affected-row count is 1 when the mark was applied and 0 otherwise.
                return await _conn.ExecuteAsync(sql,
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        EntityId = entityId,
                        RenewedEntityId = renewedEntityId,
                        ModifiedBy = modifiedBy,
                        Status = RecordStatus.Active
                    }, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }
    }
}
