/*
 * Reads and writes rows of the precast_column_registry table with Dapper over a MySQL connection
 * held by the base class. Each row describes one column of an org and element type: its key,
 * label, data type, class, visibility and sort order. Reads return only rows whose status is
 * active, and deleting only changes the status, so soft-deleted rows drop out of every read. Each
 * method opens the connection through OpenConnection and releases it through CloseConnection in a
 * finally block. The write methods accept an optional transaction, and when one is given they
 * leave opening and closing the connection to the caller. Seeding builds the twenty core
 * wall_panel columns from a fixed array and inserts them in one batch with INSERT IGNORE.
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
    /// <summary>
    /// Repository for precast_column_registry table
    /// Handles master column presets and custom column storage
    /// </summary>
    public class PrecastColumnsRepo : BaseRepo
    {
        /// <summary>
        /// Shared select list whose aliases map snake_case columns onto PrecastColumnDbo
        /// properties. `key` is backticked because KEY is a reserved word in MySQL. It is a
        /// constant spliced into the query text, while every runtime value still travels as a
        /// Dapper parameter.
        /// </summary>
        private const string SelectColumns = @"
            id AS Id,
            org_id AS OrgId,
            element_type AS ElementType,
            `key` AS `Key`,
            label AS Label,
            data_type AS DataType,
            column_class AS ColumnClass,
            visible AS Visible,
            sort_order AS SortOrder,
            created_on AS CreatedOn,
            modified_on AS ModifiedOn,
            created_by AS CreatedBy,
            modified_by AS ModifiedBy,
            status AS Status";

        /// <summary>
        /// Element type and column class values
        /// </summary>
        public const string WallPanelElementType = "wall_panel";
        /// <summary>
        /// Values stored in the element_type and column_class columns. The seeder tags every spine
        /// row with the wall_panel type and the core class.
        /// </summary>
        public const string CoreColumnClass = "core";
        public const string CustomColumnClass = "custom";

        public PrecastColumnsRepo(string connectionString) : base(connectionString)
        {
        }

        public PrecastColumnsRepo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Get all active columns for a given org + element type, ordered by sort_order
        /// </summary>
        public async Task<List<PrecastColumnDbo>> GetColumnsAsync(int orgId, string elementType)
        {
            // Starts false so that, if OpenConnection throws, the finally block still hands
            // CloseConnection a defined flag.
            bool isOpened = false;
            try
            {
                // The id tie-break keeps the order stable when rows share a sort_order. For
                // example, two rows with sort_order 3 and ids 12 and 9 come back as 9 then 12.
                string query = $@"
                    SELECT {SelectColumns}
                    FROM precast_column_registry
                    WHERE org_id = @OrgId
                      AND element_type = @ElementType
                      AND status = @Status
                    ORDER BY sort_order ASC, id ASC;";

                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<PrecastColumnDbo>(
                    query,
                    new { OrgId = orgId, ElementType = elementType, Status = RecordStatus.Active }
                ).ConfigureAwait(false);

                // Materialises the result; when no active row matches, this is an empty list
                // rather than null.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get a single active column of the org by its id
        /// </summary>
        public async Task<PrecastColumnDbo> GetColumnByIdAsync(int orgId, int id)
        {
            bool isOpened = false;
            try
            {
                string query = $@"
                    SELECT {SelectColumns}
                    FROM precast_column_registry
                    WHERE org_id = @OrgId
                      AND id = @Id
                      AND status = @Status
                    LIMIT 1;";

                isOpened = OpenConnection();
                // Yields the default value when nothing matches, for instance a wrong org, an
                // unknown id or a row that is already inactive. Filtering by org as well as id
                // keeps one org from reading another org's column by id.
                return await _conn.QueryFirstOrDefaultAsync<PrecastColumnDbo>(
                    query,
                    new { OrgId = orgId, Id = id, Status = RecordStatus.Active }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get all existing column keys for a given org+elementType.
        /// </summary>
        public async Task<List<string>> GetExistingKeysAsync(int orgId, string elementType)
        {
            bool isOpened = false;
            try
            {
                const string query = @"
                    SELECT `key`
                    FROM precast_column_registry
                    WHERE org_id = @OrgId
                      AND element_type = @ElementType
                      AND status = @Status;";

                isOpened = OpenConnection();
                // Returns only the keys of active rows, so the key of a soft-deleted column does
                // not appear in this list.
                var result = await _conn.QueryAsync<string>(
                    query,
                    new { OrgId = orgId, ElementType = elementType, Status = RecordStatus.Active }
                ).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert a single column row. Returns the new id.
        /// Supply a tx to run inside an existing transaction.
        /// </summary>
        public async Task<int> InsertColumnAsync(PrecastColumnDbo column, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction, the connection is neither opened here nor closed in finally.
                // The caller must already have it open and owns its lifetime; the tx is passed to
                // Dapper on the same _conn.
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    INSERT INTO precast_column_registry
                        (org_id, element_type, `key`, label, data_type, column_class,
                         visible, sort_order, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@OrgId, @ElementType, @Key, @Label, @DataType, @ColumnClass,
                         @Visible, @SortOrder, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Runs the INSERT and SELECT LAST_INSERT_ID() as one command, and the scalar read
                // is the id generated on this connection. Dapper binds every @name from the
                // matching property of column, so the caller must fill all of them, including
                // timestamps and status.
                return await _conn.ExecuteScalarAsync<int>(query, column, tx)
                    .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update label, visible, sort_order of an existing row.
        /// Supply a tx to run inside an existing transaction.
        /// </summary>
        public async Task<int> UpdateColumnAsync(PrecastColumnDbo column, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // Only label, visible, sort_order and the modified fields change. The WHERE uses
                // column.Status, so the row is touched only when its stored status equals the
                // status the caller passes in.
                const string query = @"
                    UPDATE precast_column_registry
                    SET
                        label = @Label,
                        visible = @Visible,
                        sort_order = @SortOrder,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE org_id = @OrgId
                      AND id = @Id
                      AND status = @Status;";

                // Returns the affected-row count; 0 means no row matched the org, id and status,
                // and callers can treat that as not found.
                return await _conn.ExecuteAsync(query, column, tx)
                    .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-delete a column by setting status = Inactive.
        /// Supply a tx to run inside an existing transaction.
        /// </summary>
        public async Task<int> SoftDeleteColumnAsync(int orgId, int id, int userId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    UPDATE precast_column_registry
                    SET status = @InactiveStatus,
                        modified_by = @UserId,
                        modified_on = @ModifiedOn
                    WHERE org_id = @OrgId
                      AND id = @Id
                      AND status = @ActiveStatus;";

                // The timestamp is taken here rather than from the caller. Because the WHERE
                // requires the active status, deleting the same id a second time matches nothing
                // and returns 0.
                return await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    Id = id,
                    UserId = userId,
                    ModifiedOn = System.DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The 20 wall_panel spine columns, grouped in a small
        /// nested type so we can iterate cleanly inside SeedWallPanelSpineAsync.
        /// </summary>
        private static readonly SpineColumnDef[] WallPanelSpineColumns = new SpineColumnDef[]
        {
            new SpineColumnDef("unique_id",          "Unique ID",          "text"),
            new SpineColumnDef("sd_id",              "SD ID",              "text"),
            new SpineColumnDef("full_id",            "Full ID",            "text"),
            new SpineColumnDef("level",              "Level",              "text"),
            new SpineColumnDef("length",             "Length",             "number"),
            new SpineColumnDef("width",              "Width",              "number"),
            new SpineColumnDef("thickness",          "Thickness",          "number"),
            new SpineColumnDef("vol_m3",             "Vol M³",             "number"),
            new SpineColumnDef("tonnage_mt",         "Tonnage MT",         "number"),
            new SpineColumnDef("pour",               "Pour",               "text"),
            new SpineColumnDef("grade",              "Grade",              "text"),
            new SpineColumnDef("plan_cast_date",     "Plan Cast",          "date"),
            new SpineColumnDef("casted_date",        "Casted",             "date"),
            new SpineColumnDef("plan_dispatch_date", "Plan Dispatch",      "date"),
            new SpineColumnDef("dispatch_date",      "Dispatched",         "date"),
            new SpineColumnDef("planned_erection_date", "Planned Erection", "date"),
            new SpineColumnDef("erection_date",      "Erected",            "date"),
            new SpineColumnDef("casting_remarks",    "Casting Remarks",    "text"),
            new SpineColumnDef("dispatch_remarks",   "Dispatch Remarks",   "text"),
            new SpineColumnDef("erection_remarks",   "Erection Remarks",   "text")
        };

        /// <summary>
        /// Immutable holder of the three per-column values that differ across spine rows; the
        /// seeder supplies all other fields.
        /// </summary>
        private sealed class SpineColumnDef
        {
            public string Key { get; }
            public string Label { get; }
            public string DataType { get; }

            public SpineColumnDef(string key, string label, string dataType)
            {
                Key = key;
                Label = label;
                DataType = dataType;
            }
        }

        /// <summary>
        /// Bulk-insert all 20 wall_panel spine columns for a given org using
        /// INSERT IGNORE so restore is safe even if some columns already exist.
        /// Supply a tx to run inside an existing transaction.
        /// </summary>
        public async Task<int> SeedWallPanelSpineAsync(int orgId, int userId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // One timestamp is shared by all twenty rows and by both created_on and
                // modified_on, so a seed batch carries a single moment.
                var now = DateTime.UtcNow;
                var columns = new List<PrecastColumnDbo>();
                // Assigns sort orders 1 through 20 in array order, so unique_id gets 1 and
                // erection_remarks gets 20.
                short sortOrder = 1;

                foreach (var spine in WallPanelSpineColumns)
                {
                    columns.Add(new PrecastColumnDbo
                    {
                        OrgId = orgId,
                        ElementType = WallPanelElementType,
                        Key = spine.Key,
                        Label = spine.Label,
                        DataType = spine.DataType,
                        ColumnClass = CoreColumnClass,
                        Visible = true,
                        SortOrder = sortOrder,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = userId,
                        ModifiedBy = userId,
                        Status = RecordStatus.Active
                    });
                    sortOrder++;
                }

                // The connection is opened only after the in-memory list is built, so building the
                // rows never holds it open.
                if (tx == null)
                    isOpened = OpenConnection();

                // INSERT IGNORE skips rows that would violate a unique key,
                // which makes restore safe to run on an org that already has some spine columns.
                const string query = @"
                    INSERT IGNORE INTO precast_column_registry
                        (org_id, element_type, `key`, label, data_type, column_class,
                         visible, sort_order, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@OrgId, @ElementType, @Key, @Label, @DataType, @ColumnClass,
                         @Visible, @SortOrder, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);";

                // Given a list, Dapper runs the statement once per element and sums the affected
                // rows. Rows skipped by INSERT IGNORE add nothing, so the result is the number
                // actually inserted. For example, if 5 of the 20 collide on a unique key, the
                // result is 15.
                return await _conn.ExecuteAsync(query, columns, tx)
                    .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }
    }
}
