using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Holds one active config row per organisation and module, holding the renewal and auto-close
    /// settings.
    /// </summary>
    public class ModuleLifecycleConfigRepo : BaseRepo
    {
        public ModuleLifecycleConfigRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>Used by background jobs with an external connection.</summary>
        public ModuleLifecycleConfigRepo(MySqlConnection conn) : base(conn)
        {
        }

        // ─────────────────────────────────────────────
        // Read operations
        // ─────────────────────────────────────────────

        /// <summary>
        /// Returns the lifecycle config for a specific org + module combination.
        /// Returns null (not an exception) if no config row exists — callers should
        /// treat a missing config as "lifecycle features are disabled" for that module.
        /// </summary>
        public async Task<OrgModuleLifecycleConfigDbo> GetConfigAsync(
            int organisationId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns null when no active row exists; an inactive row is also treated as
                // absent.
                return await _conn.QueryFirstOrDefaultAsync<OrgModuleLifecycleConfigDbo>(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        renewal_enabled AS RenewalEnabled,
                        renewal_window_days AS RenewalWindowDays,
                        max_renewals AS MaxRenewals,
                        auto_close_enabled AS AutoCloseEnabled,
                        auto_close_from_state_type_id AS AutoCloseFromStateTypeId,
                        auto_close_to_state_type_id AS AutoCloseToStateTypeId,
                        auto_close_trigger AS AutoCloseTrigger,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM org_module_lifecycle_configs
                    WHERE organisation_id = @OrganisationId
                      AND module_id = @ModuleId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleId = moduleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns all auto-close configs for a given module across all orgs
        /// that have auto_close_enabled = 1. Used by the background job to
        /// determine the list of (from_state_type → to_state_type) pairs to
        /// scan for stale entities.
        /// </summary>
        public async Task<List<OrgModuleLifecycleConfigDbo>> GetAutoCloseConfigsByModuleAsync(int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Rows with either state-type id null are skipped, so every returned config has a
                // full from-to pair even when auto-close is enabled.
                return (await _conn.QueryAsync<OrgModuleLifecycleConfigDbo>(@"
                    SELECT
                        id AS Id,
                        organisation_id AS OrganisationId,
                        module_id AS ModuleId,
                        renewal_enabled AS RenewalEnabled,
                        renewal_window_days AS RenewalWindowDays,
                        max_renewals AS MaxRenewals,
                        auto_close_enabled AS AutoCloseEnabled,
                        auto_close_from_state_type_id AS AutoCloseFromStateTypeId,
                        auto_close_to_state_type_id AS AutoCloseToStateTypeId,
                        auto_close_trigger AS AutoCloseTrigger,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM org_module_lifecycle_configs
                    WHERE module_id = @ModuleId
                      AND auto_close_enabled = 1
                      AND auto_close_from_state_type_id IS NOT NULL
                      AND auto_close_to_state_type_id IS NOT NULL
                      AND status = @Status;",
                    new
                    {
                        ModuleId = moduleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // ─────────────────────────────────────────────
        // Write operations
        // ─────────────────────────────────────────────

        /// <summary>
        /// Inserts or updates the lifecycle config for an org + module pair.
        /// Safe to call from the frontend "Save settings" action — updates all
        /// config fields in place without touching lifecycle state.
        /// An optional <paramref name="tx"/> can be supplied so the config write
        /// participates in a surrounding transaction (e.g. when called from a state-type
        /// transition service alongside st_module_state_type_transitions upsert).
        /// </summary>
        public async Task<int> UpsertConfigAsync(
            OrgModuleLifecycleConfigDbo config,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a supplied transaction the caller opens and closes the connection; opening
                // here would step outside that transaction.
                if (tx == null) isOpened = OpenConnection();

                const string sql = @"
                    INSERT INTO org_module_lifecycle_configs
                        (organisation_id, module_id, renewal_enabled, renewal_window_days,
                         max_renewals, auto_close_enabled, auto_close_from_state_type_id,
                         auto_close_to_state_type_id, auto_close_trigger, created_on,
                         modified_on, created_by, modified_by, status)
                    VALUES
                        (@OrganisationId, @ModuleId, @RenewalEnabled, @RenewalWindowDays,
                         @MaxRenewals, @AutoCloseEnabled, @AutoCloseFromStateTypeId,
                         @AutoCloseToStateTypeId, @AutoCloseTrigger, @CreatedOn,
                         @ModifiedOn, @CreatedBy, @ModifiedBy, @Status)
                    ON DUPLICATE KEY UPDATE
                        renewal_enabled = VALUES(renewal_enabled),
                        renewal_window_days = VALUES(renewal_window_days),
                        max_renewals = VALUES(max_renewals),
                        auto_close_enabled = VALUES(auto_close_enabled),
                        auto_close_from_state_type_id = VALUES(auto_close_from_state_type_id),
                        auto_close_to_state_type_id = VALUES(auto_close_to_state_type_id),
                        auto_close_trigger = VALUES(auto_close_trigger),
                        modified_on = VALUES(modified_on),
                        modified_by = VALUES(modified_by),
                        status = VALUES(status);";

                // MySQL reports 1 for an insert, 2 for an update and 0 when the saved values are
                // unchanged.
                return await _conn.ExecuteAsync(sql, config, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }
    }
}
