using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// One row of the audit_logs table: a compared change of one entity (old and new values and the
    /// changed paths as JSON text) with who made it. Written by the API's AuditLogHelper.LogAuditAsync
    /// and read back, a page at a time, by GET AuditLog.
    /// </summary>
    public class AuditLogEntryDbo
    {
        public int Id { get; set; }
        public DateTime Timestamp { get; set; }
        public int EntityTypeId { get; set; }
        public int EntityId { get; set; }
        public int ApplicationId { get; set; }
        public int? ChangedById { get; set; }
        public string ChangedByName { get; set; }
        public int ChangeType { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string Changes { get; set; }
    }

    /// <summary>
    /// Inserts, pages and counts the rows of the audit_logs table.
    /// </summary>
    public class AuditLogRepo : BaseRepo
    {
        public AuditLogRepo(string connectionString) : base(connectionString)
        {
        }

        public async Task<int> InsertAuditLogAsync(AuditLogEntryDbo entry)
        {
            return await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                INSERT INTO audit_logs
                    (timestamp, entity_type_id, entity_id, application_id, changed_by_id, changed_by_name,
                     change_type, old_value, new_value, changes)
                VALUES
                    (@Timestamp, @EntityTypeId, @EntityId, @ApplicationId, @ChangedById, @ChangedByName,
                     @ChangeType, @OldValue, @NewValue, @Changes);
                SELECT LAST_INSERT_ID();", entry)).ConfigureAwait(false);
        }

        /// <summary>
        /// Keyset page of one entity's audit rows, newest first. Without a cursor the newest rows
        /// come; going forward takes rows older than the cursor, going back rows newer than it.
        /// </summary>
        public async Task<List<AuditLogEntryDbo>> GetAuditLogsPageAsync(int entityTypeId, int entityId, DateTime? cursor, bool previous, int pageSize)
        {
            string cursorFilter = cursor == null ? "" : previous ? " AND timestamp > @Cursor" : " AND timestamp < @Cursor";
            string order = previous && cursor != null ? "ASC" : "DESC";
            var rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AuditLogEntryDbo>($@"
                SELECT id AS Id, timestamp AS Timestamp, entity_type_id AS EntityTypeId, entity_id AS EntityId,
                       application_id AS ApplicationId, changed_by_id AS ChangedById, changed_by_name AS ChangedByName,
                       change_type AS ChangeType, old_value AS OldValue, new_value AS NewValue, changes AS Changes
                FROM audit_logs
                WHERE entity_type_id = @EntityTypeId AND entity_id = @EntityId{cursorFilter}
                ORDER BY timestamp {order}, id {order}
                LIMIT @PageSize;",
                new { EntityTypeId = entityTypeId, EntityId = entityId, Cursor = cursor, PageSize = pageSize })).ConfigureAwait(false);

            var list = rows.ToList();
            if (order == "ASC")
            {
                list.Reverse();
            }
            return list;
        }

        public async Task<int> CountAuditLogsAsync(int entityTypeId, int entityId)
        {
            return await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*) FROM audit_logs WHERE entity_type_id = @EntityTypeId AND entity_id = @EntityId;",
                new { EntityTypeId = entityTypeId, EntityId = entityId })).ConfigureAwait(false);
        }

        /// <summary>
        /// Whether a row newer (previous) or older than the given timestamp exists for the entity.
        /// </summary>
        public async Task<bool> HasAuditLogsBeyondAsync(int entityTypeId, int entityId, DateTime timestamp, bool newer)
        {
            string comparison = newer ? ">" : "<";
            return await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<bool>($@"
                SELECT EXISTS(SELECT 1 FROM audit_logs
                              WHERE entity_type_id = @EntityTypeId AND entity_id = @EntityId AND timestamp {comparison} @Timestamp);",
                new { EntityTypeId = entityTypeId, EntityId = entityId, Timestamp = timestamp })).ConfigureAwait(false);
        }
    }
}
