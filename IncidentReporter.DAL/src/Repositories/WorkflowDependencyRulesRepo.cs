using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Thin Dapper repository for dependency-rule evaluation.
    /// organisation_id is applied on every record being checked, so a record
    /// from another tenant never enters the eval path.
    /// </summary>
    public class WorkflowDependencyRulesRepo : BaseRepo
    {
        public WorkflowDependencyRulesRepo(MySqlConnection conn) : base(conn) { }

        // -----------------------------------------------------------------
        //  module_table_configs -- active rows only
        // -----------------------------------------------------------------
        public async Task<List<ModuleTableConfigDbo>> GetActiveModuleTableConfigsAsync()
        {
            const string sql = @"
                SELECT id                  AS Id,
                       mimeto_module_id       AS MimetoModuleId,
                       table_name          AS TableName,
                       name_column         AS NameColumn,
                       module_display_name AS ModuleDisplayName,
                       status              AS Status,
                       checks_table        AS ChecksTable,
                       checks_id_column    AS ChecksIdColumn,
                       checks_json_column  AS ChecksJsonColumn
                FROM module_table_configs
                WHERE status = @Status;";

            // Status 1 selects the active rows. The same value is bound as @Status by every query
            // in this repo.
            var rows = await _conn.QueryAsync<ModuleTableConfigDbo>(sql, new { Status = 1 }).ConfigureAwait(false);
            return rows.ToList();
        }

        // -----------------------------------------------------------------
        //  Reads the checks JSON column on a record's checks table.
        //  Returns null if the record itself is not found.
        //
        //  TableName, ChecksTable, ChecksIdColumn, ChecksJsonColumn come from
        //  module_table_configs DB rows. They are validated against an identifier
        //  regex in BuildRecordChecksJsonQuery before interpolation, and the
        //  resulting names are always wrapped in backticks. RecordId and OrgId
        //  remain parameter-bound.
        // -----------------------------------------------------------------
        public async Task<DependencyRuleRecordChecksRow> GetRecordChecksJsonAsync(
            ModuleTableConfigDbo cfg, int recordId, int orgId
        )
        {
            // If a configured name fails validation, an ArgumentException is thrown here, before
            // any query reaches the connection.
            var sql = BuildRecordChecksJsonQuery(cfg);
            return await _conn.QueryFirstOrDefaultAsync<DependencyRuleRecordChecksRow>(
                sql, new { RecordId = recordId, OrgId = orgId, Status = 1 }).ConfigureAwait(false);
        }

        public async Task<List<DependencyRuleMimetoModuleRow>> GetActiveMimetoModulesAsync()
        {
            const string sql = @"
                SELECT id AS Id, name AS Name
                FROM mimeto_modules
                WHERE status = @Status;";
            // The Status of 1 here filters mimeto_modules to active rows, as for
            // module_table_configs.
            var rows = await _conn.QueryAsync<DependencyRuleMimetoModuleRow>(sql, new { Status = 1 }).ConfigureAwait(false);
            return rows.ToList();
        }

        // -----------------------------------------------------------------
        //  module_record_associations -- forward ('F') and/or reverse ('R') links.
        //
        //  Forward: the record is the source, the at-module is the target.
        //  Reverse: the record is the target, the source is one of the
        //  reverse module ids and only primary associations count.
        //  When both are requested they are combined with UNION ALL.
        // -----------------------------------------------------------------
        public async Task<List<DependencyRuleLinkRow>> GetLinksAsync(
            int orgId, int moduleId, int recordId, int? atModuleId, List<int> reverseModuleIds)
        {
            // Forward links are requested only when an at-module id is supplied. Reverse links
            // need at least one reverse module id.
            bool hasForward = atModuleId.HasValue;
            bool hasReverse = reverseModuleIds != null && reverseModuleIds.Count > 0;

            // With no at-module and no reverse modules there is nothing to query, so an empty list
            // is returned without touching the connection.
            if (!hasForward && !hasReverse)
                return new List<DependencyRuleLinkRow>();

            const string forwardSql = @"
                SELECT 'F' AS Direction, mra.target_module_id AS ModuleId,
                       mra.target_record_id AS RecordId, mra.section_id AS SectionId
                FROM module_record_associations mra
                JOIN org_module_association_configs omac ON omac.id = mra.association_config_id
                WHERE mra.organisation_id = @OrgId AND mra.source_module_id = @ModuleId
                  AND mra.source_record_id = @RecordId
                  AND mra.target_module_id = @AtModuleId
                  AND mra.status = @Status AND omac.status = @Status";

            const string reverseSql = @"
                SELECT 'R' AS Direction, mra.source_module_id AS ModuleId,
                       mra.source_record_id AS RecordId, mra.section_id AS SectionId
                FROM module_record_associations mra
                JOIN org_module_association_configs omac ON omac.id = mra.association_config_id
                WHERE mra.organisation_id = @OrgId AND mra.target_module_id = @ModuleId
                  AND mra.target_record_id = @RecordId
                  AND mra.source_module_id IN @ReverseModuleIds
                  AND mra.status = @Status AND omac.status = @Status
                  AND omac.is_primary_association = 1;";

            string sql;
            if (!hasForward)
                sql = reverseSql;
            else if (hasReverse)
                sql = forwardSql + " UNION ALL " + reverseSql;
            else
                sql = forwardSql + ";";

            var rows = await _conn.QueryAsync<DependencyRuleLinkRow>(sql, new
            {
                OrgId            = orgId,
                ModuleId         = moduleId,
                RecordId         = recordId,
                AtModuleId       = atModuleId.GetValueOrDefault(),
                ReverseModuleIds = hasReverse ? reverseModuleIds : new List<int> { 0 },
                Status           = 1,
            }).ConfigureAwait(false);
            return rows.ToList();
        }

        // -----------------------------------------------------------------
        //  Per-target-table state-type lookup (one table at a time).
        //
        //  Same backtick-identifier discipline as GetRecordChecksJsonAsync:
        //  TableName / StateTypeColumn are validated + backtick-quoted by
        //  BuildRecordStateTypesQuery. RecordId list, OrgId, and Status remain
        //  parameter-bound.
        // -----------------------------------------------------------------
        public async Task<List<DependencyRuleRecordStateRow>> GetRecordStateTypesAsync(
            string tableName, string stateTypeColumn, List<int> recordIds, int orgId
        )
        {
            // A null or empty list returns an empty result without a database round trip, and the
            // dynamic names are not validated in that case.
            if (recordIds == null || recordIds.Count == 0)
                return new List<DependencyRuleRecordStateRow>();

            // Validation of both names happens before any SQL is sent, so a bad configuration
            // value throws instead of running a query.
            var sql = BuildRecordStateTypesQuery(tableName, stateTypeColumn);
            var rows = await _conn.QueryAsync<DependencyRuleRecordStateRow>(sql, new
            {
                Ids    = recordIds,
                OrgId  = orgId,
                Status = 1,
            }).ConfigureAwait(false);
            return rows.ToList();
        }

        // =================================================================
        //  SQL builders — single source of truth for dynamic-table SELECTs
        //
        //  TableName / ChecksTable / populated ColumnName values are loaded from
        //  the module_table_configs DB table.
        //
        //  Defense in depth:
        //    1. Validate each identifier against ^[A-Za-z_][A-Za-z0-9_]*$ — rejects
        //       spaces, semicolons, quotes, parentheses, hash, etc.
        //    2. Wrap in backticks so MySQL also treats them as identifiers.
        //    3. Keep every actual value (record id, org id) as a parameter.
        // =================================================================
        private static string BuildRecordChecksJsonQuery(ModuleTableConfigDbo cfg)
        {
            return $@"
                SELECT c.{QuoteIdentifier(cfg.ChecksJsonColumn)} AS ChecksJson
                FROM {QuoteIdentifier(cfg.TableName)} t
                LEFT JOIN {QuoteIdentifier(cfg.ChecksTable)} c ON c.{QuoteIdentifier(cfg.ChecksIdColumn)} = t.id
                WHERE t.id             = @RecordId
                  AND t.organisation_id = @OrgId
                  AND t.status          = @Status
                LIMIT 1;";
        }

        private static string BuildRecordStateTypesQuery(string tableName, string stateTypeColumn)
        {
            return $@"
                SELECT id AS RecordId, {QuoteIdentifier(stateTypeColumn)} AS StateTypeId
                FROM {QuoteIdentifier(tableName)}
                WHERE id IN @Ids AND organisation_id = @OrgId AND status = @Status;";
        }

        /// <summary>
        /// The pattern is compiled once and shared by every query builder. The timeout bounds how
        /// long any single match can run.
        /// </summary>
        private static readonly Regex SqlIdentifierPattern = new Regex(
            @"^[A-Za-z_][A-Za-z0-9_]*$",
            RegexOptions.Compiled,
            TimeSpan.FromMilliseconds(100)
        );

        /// <summary>
        /// Validates a SQL identifier and wraps it in backticks.
        /// Throws ArgumentException on anything outside [A-Za-z_][A-Za-z0-9_]*.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // The null and empty check must come first because Regex.IsMatch throws on null. A
            // match that runs past the 100 ms timeout throws RegexMatchTimeoutException instead of
            // returning false.
            if (string.IsNullOrEmpty(name) || !SqlIdentifierPattern.IsMatch(name))
                throw new ArgumentException($"Invalid SQL identifier: {name}", nameof(name));
            // Backticks make MySQL read the name as an identifier, even when it is a reserved
            // word.
            return $"`{name}`";
        }
    }
}
