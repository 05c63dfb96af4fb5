/*
 * Reads and rewrites the transition_history text column of MySQL tables whose names arrive at run
 * time, so every table and column name passes through QuoteIdentifier before it is spliced into
 * SQL, while values travel as Dapper parameters. GetTransitionHistoryForRecord opens and closes
 * its own connection. The validate, fetch and update methods use the inherited connection together
 * with the caller's transaction, so a caller can check a table with ValidateTableAsync, load its
 * non-empty histories, and write changed ones back within one transaction.
 */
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
    public class TransitionHistoryRepo : BaseRepo
    {
        public TransitionHistoryRepo(MySqlConnection conn) : base(conn) { }

        public TransitionHistoryRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Returns the history of the active row whose id column matches, or null when no such row
        /// exists; the table must also have a status column.
        /// </summary>
        public async Task<string> GetTransitionHistoryForRecord(string table_name, string entity_id_column_name, int entityId)
        {
            bool isOpened = false;
            try
            {
                string query = $@"
                    SELECT transition_history
                    FROM {QuoteIdentifier(table_name)}
                    WHERE {QuoteIdentifier(entity_id_column_name)} = @EntityId
                    AND status = @Status;
                ";

                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    EntityId = entityId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                // Receives the flag from OpenConnection so that the close is decided by what the
                // open step reported, even when the query throws.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the table's columns from information_schema for the current database, so a missing
        /// table yields an empty list and all three flags are false; the name checks ignore case.
        /// </summary>
        public async Task<TransitionHistoryTableCheckDbo> ValidateTableAsync(string tableName, IDbTransaction transaction = null)
        {
            var columns = (await _conn.QueryAsync<string>(@"
                SELECT COLUMN_NAME
                FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @TableName;",
                new { TableName = tableName }, transaction).ConfigureAwait(false)).ToList();

            return new TransitionHistoryTableCheckDbo
            {
                TableExists = columns.Any(),
                HasIdColumn = columns.Any(c => string.Equals(c, "id", StringComparison.OrdinalIgnoreCase)),
                HasTransitionHistoryColumn = columns.Any(c => string.Equals(c, "transition_history", StringComparison.OrdinalIgnoreCase))
            };
        }

        public async Task<List<TransitionHistoryUpdateDbo>> GetTransitionHistoriesToCleanAsync(string tableName, IDbTransaction transaction)
        {
            // Rows with NULL or '' history are left out, so only histories with content are
            // returned.
            var sql = $@"
                SELECT id AS Id, transition_history AS TransitionHistory 
                FROM {QuoteIdentifier(tableName)} 
                WHERE transition_history IS NOT NULL 
                  AND transition_history != '';";

            var result = await _conn.QueryAsync<TransitionHistoryUpdateDbo>(sql, transaction: transaction).ConfigureAwait(false);
            return result.ToList();
        }

        public async Task UpdateTransitionHistoriesAsync(string tableName, List<TransitionHistoryUpdateDbo> updates, IDbTransaction transaction)
        {
            // A null or empty list returns before any SQL is built or sent.
            if (updates == null || !updates.Any())
            {
                return;
            }

            var updateSql = $@"
                UPDATE {QuoteIdentifier(tableName)} 
                SET transition_history = @TransitionHistory 
                WHERE id = @Id;";

            // Dapper runs the statement once for each element of the list, binding its Id and
            // TransitionHistory.
            await _conn.ExecuteAsync(updateSql, updates, transaction: transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Quotes each dot-separated part in backticks and doubles any backtick inside it, so
        /// "db.my`tbl" becomes `db`.`my``tbl`; null is treated as empty.
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            var parts = (identifier ?? string.Empty).Split('.');
            return string.Join(".", parts.Select(p => "`" + p.Replace("`", "``") + "`"));
        }

    }
}
